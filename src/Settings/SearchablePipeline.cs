/*
 * Shows a pipeline as a card with its language flag, an edit button and icons for what it parses.
 * PipelineInfo is held in a SettableObservable, and both the card and its "Used for" row are
 * rendered through Defer on that observable. The same observable is handed to the pipeline editor.
 */
using System.Linq;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using Tesserae;
using TNT;

using static Tesserae.UI;

namespace Mosaik.Settings;
internal class SearchablePipeline : ISearchableItem
{
	private readonly SettableObservable<PipelineInfo> _pipelineInfo;
	private readonly System.Action _onChange;
	private readonly IComponent _defered;

	public SearchablePipeline(PipelineInfo pipelineInfo, System.Action onChange)
	{
		_pipelineInfo = new SettableObservable<PipelineInfo>(pipelineInfo);
		_onChange = onChange;

		_defered = Defer(_pipelineInfo, (pipeInfo) =>
		{
			Button editButton =
				Button(pipeInfo.Name)
					.Compact()
					.TextLeft()
					.SemiBold()
					.OnClick(() => EditPipeline());

			return Card(
				Stack(Tesserae.Stack.Orientation.Vertical).S().Children(
					HStack()
						.AlignItemsCenter()
						.WS()
						.Children(
							Raw(Languages.GetFlag((Language)pipeInfo.Language))
								.PT(4)
								.Width(24.px()),
							editButton
						),
					GetUsedFor()
				)
			).Compact().AsTask();
		}).WS();
	}

	public bool IsMatch(string searchTerm)
	{
		string st = searchTerm.ToLower();

		// This checks whether the term is part of the word "files", so "fil" matches any pipeline
		// used for files. An empty term matches too, because every string contains the empty
		// string.
		if (_pipelineInfo.Value.UsedForFiles && "files".Contains(st))
			return true;

		if (_pipelineInfo.Value.UsedForSearch && "search".Contains(st))
			return true;

		// Otherwise the term is matched against the name and against every node type and field
		// name in UsedForNodes.
		return _pipelineInfo.Value.Name.ToLower().Contains(st) ||
		       _pipelineInfo.Value.UsedForNodes.Any(ntf =>
			       ntf.NodeType.ToLower().Contains(st) ||
			       ntf.FieldName.ToLower().Contains(st));
	}

	public IComponent Render()
	{
		return _defered;
	}

	private IComponent GetUsedFor()
	{
		return Defer(_pipelineInfo, (pipeInfo) =>
		{
			Stack stack = HStack().AlignItemsCenter();

			if (pipeInfo.UsedForSearch)
			{
				stack.Add(Icon(UIcons.HighlightedText).Tooltip(T.t("Used for search query parsing")).XSmall().PR(8));
			}

			if (pipeInfo.UsedForFiles)
			{
				stack.Add(Icon(UIcons.TextFormat).Tooltip(T.t("Used for files parsing")).XSmall().PR(8));
			}

			// One icon per node type, and its tooltip lists that type's fields joined by commas,
			// for example "Parsing of Document > Title,Body".
			foreach (var g in pipeInfo.UsedForNodes.GroupBy(n => n.NodeType))
			{
				INodeStyle style = NodeRenderer.GetStyle(g.Key);

				stack.Add(
					Icon(style.Icon.AppendStyle(), style.Color)
						.XSmall()
						.Tooltip(T.t($"Parsing of {style.DisplayName} > {string.Join(",", g.Select(f => f.FieldName))}"))
						.PR(8)
				);
			}

			return Label(T.t("Used for")).Secondary().Inline().XSmall().SetContent(stack.PL(8)).S()
				.AsTask();
		}).S();
	}
	
	private void EditPipeline() => PipelineEditor.ShowFor(_pipelineInfo, _onChange);
}
