/*
 * Builds a card for a model, showing its language flag and a button that opens the model editor.
 * It can also show a "Captures" label for the entity type. When a modify button is supplied, the
 * card sits beside it in a row. Group returns the model type, so results can be grouped by it.
 */
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using Tesserae;
using TNT;
using static ModelEditor;
using static Tesserae.UI;

namespace Mosaik.Settings;
internal sealed class SearchableModel : ISearchableGroupedItem, IComponent
{
	readonly ModelInfo _modelInfo;
	readonly System.Action _onEdit;
	readonly IComponent _innerElement;

	public SearchableModel(ModelInfo modelInfo, System.Action onEdit, Button modifyButton = null, bool showEntityType = true)
	{
		_modelInfo = modelInfo;
		_onEdit = onEdit;

		Button modelButton =
			Button((modelInfo.Name + $" [{modelInfo.ModelType}]").Trim())
				.Compact()
				.TextLeft()
				.SemiBold()
				.OnClick(() => EditModel());

		// A null or empty entity type gives an empty placeholder, so no empty "Captures" label
		// appears.
		IComponent entityType =
			string.IsNullOrEmpty(modelInfo.EntityType)
				? Raw()
				: Label(T.t("Captures"))
					.XSmall()
					.Secondary()
					.SetContent(TextBlock(modelInfo.EntityType).XSmall().SemiBold())
					.Inline();

		Card card = Card(
			Stack(Tesserae.Stack.Orientation.Vertical).S().Children(
				HStack()
					.AlignItemsCenter()
					.WS()
					.Children(
						Raw(Languages.GetFlag((Language)modelInfo.Language))
							.PT(4)
							.Width(24.px()),
						modelButton
					),
				If(showEntityType, 
					entityType,
					Raw()
				)
			)
		).Compact();

		if (modifyButton == null)
		{
			_innerElement = card;
		}
		else
		{
			// Width(100px) with Grow gives the card a small base width, then lets it take the rest
			// of the row beside the button.
			_innerElement = HStack()
				.WS()
				.AlignItemsCenter()
				.Children(
					modifyButton,
					card.Width(100.px()).Grow()
				);
		}
	}

	public string Group => _modelInfo.ModelType;

	private void EditModel() => ModelEditor.ShowFor(_modelInfo.ModelUID, _onEdit);

	public bool IsMatch(string searchTerm)
	{
		string s = searchTerm.ToLower();
		return
			_modelInfo.Name.ToLower().Contains(s) ||
			(_modelInfo.EntityType ?? "").ToLower().Contains(s) ||
			_modelInfo.ModelType.ToLower().Contains(s);
	}

	public IComponent Render() => _innerElement;

	/// <summary>
	/// The explicit interface member lets the model be placed directly as a component, and renders
	/// the same inner element.
	/// </summary>
	H5.Core.dom.HTMLElement IComponent.Render() => Render().Render();
}
