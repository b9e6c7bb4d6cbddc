/*
 * Renders one search result row: the entity text, its count, and, only when a click callback is
 * given, a fingerprint button. Clicking the button reports the entity, the pointer position and
 * the appearsIn identifiers through the callback.
 */
using System;
using H5;
using H5.Core;
using static Mosaik.Helpers.JS;
using Mosaik.Schema;
using Newtonsoft.Json.Linq;
using Tesserae;
using static ModelEditor;
using static Tesserae.UI;

namespace Mosaik.Settings;
internal class SearchableEntityResult : ISearchableItem
{
	readonly string _entity;
	readonly int _count;
	readonly Action<EntityClick> _onEntityClick;
	readonly ReadOnlyArray<UID.UID128> _appearsIn;
	readonly Stack _rendered;

	public SearchableEntityResult(string entity, int count, Action<EntityClick> onEntityClick,
		ReadOnlyArray<UID.UID128> appearsIn)
	{
		_entity = entity;
		_count = count;
		_onEntityClick = onEntityClick;
		_appearsIn = appearsIn;

		_rendered = HStack()
			.WS()
			.AlignItemsCenter()
			.Children(
				TextBlock(_entity)
					.Primary()
					.MinWidth(200.px()),
				TextBlock(_count.ToString("n0"))
					.Tiny()
					.TextLeft()
					.Width(100.px())
					.PR(16)
					.Secondary(),
				If(onEntityClick != null,
					Button("")
						.Compact()
						.NoMinSize()
						.SetIcon(UIcons.Fingerprint)
						.OnClick((_, e) =>
						{
							onEntityClick?.Invoke(new EntityClick()
							{
								Entity = _entity,
								MouseX = (int)e.x,
								MouseY = (int)e.y,
								AppearsIn = appearsIn
							});
						}),
					Raw()
				)
			);
	}

	/// <summary>
	/// Only the entity text is searched, not the count.
	/// </summary>
	public bool IsMatch(string searchTerm)
	{
		return _entity.ToLower().Contains(searchTerm.ToLower());
	}

	public IComponent Render() => _rendered;
}
