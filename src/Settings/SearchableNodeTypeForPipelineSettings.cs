/*
 * Shows one toggle labelled "node display name > field". Switching the toggle on registers the
 * pipeline for parsing that node type and field; switching it off unregisters it. The API calls
 * run without being awaited, and each reports its result as a toast.
 */
using System;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using Tesserae;
using TNT;
using static Tesserae.UI;

namespace Mosaik.Settings;
internal class SearchableNodeTypeForPipelineSettings : ISearchableItem
{
	private readonly Toggle _toggle;
	private readonly string _nodeType;
	private readonly string _displayName;
	private readonly string _fieldName;
	private readonly PipelineInfo _pipelineInfo;

	public SearchableNodeTypeForPipelineSettings(string nodeType, string fieldName, PipelineInfo pipelineInfo, Action onChange)
	{
		_nodeType = nodeType;
		// The display name is looked up once here and reused in the label, the toasts and the
		// search.
		_displayName = NodeRenderer.GetStyle(nodeType).DisplayName;
		_fieldName = fieldName;
		_pipelineInfo = pipelineInfo;

		_toggle = Toggle(_displayName + " > " + fieldName)
			.OnChange((toggle,_) =>
			{
				if (toggle.IsChecked)
				{
					API.NLP.RegisterForNodeAndField(_pipelineInfo.PipelineUID, nodeType, fieldName)
						.ToastOutcome(T.t($"Pipeline registered for parsing {_displayName} > {fieldName}"))
						.FireAndForget();
				}
				else
				{
					API.NLP.UnregisterForNodeAndField(_pipelineInfo.PipelineUID, nodeType, fieldName)
						.ToastOutcome(T.t($"Pipeline removed from parsing {_displayName} > {fieldName}"))
						.FireAndForget();
				}

				// This runs right after the request starts, so the request may not have finished
				// when onChange runs.
				onChange?.Invoke();
			});
	}

	/// <summary>
	/// The search covers the raw node type, its display name and the field name.
	/// </summary>
	public bool IsMatch(string searchTerm)
	{
		string st = searchTerm.ToLower();

		return
			_nodeType.ToLower().Contains(st) ||
			_displayName.ToLower().Contains(st) ||
			_fieldName.ToLower().Contains(st);
	}

	public IComponent Render() => _toggle;
}
