/*
 * Builds the NLP settings hub: a split view with a navigation list of settings pages on the left
 * and the selected page's content on the right. The open tab is held in an observable, seeded from
 * the "show" route parameter or else the last tab used. Each change rewrites the URL hash. Because
 * the split view is deferred on that observable, each change rebuilds the navigation with the new
 * value, and a selected link whose id prefixes that value fills the right pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using H5.Core;
using static Mosaik.Helpers.JS;
using Mosaik.Settings;
using System.Runtime.CompilerServices;
using Tesserae;
using static H5.Core.dom;
using static H5.Script;
using static TNT.T;

namespace Mosaik.Views
{
	public sealed class NlpHub : IComponent
	{
		/// <summary>
		/// Static, so the last tab is remembered across hub instances.
		/// </summary>
		static string _lastOpenTab = "pipelines";
		readonly SettableObservable<string> _openNav;
		readonly Raw _rightContainer;
		readonly IComponent _container;

		public NlpHub(Parameters state)
		{
			Entities.UpdateEntityStylesFromServer();

			_openNav = new SettableObservable<string>(state.TryGetValue("show", out string s) ? s : _lastOpenTab);
			_openNav.Observe(v =>
			{
				_lastOpenTab = v;
				var url = "#/admin/settings/nlp?show=" + v;
				if (window.location.hash != url)
				{
					// With no "show" value in the current query the entry is replaced, not pushed,
					// so resolving the bare hub URL to a tab adds no extra history step.
					if (String.IsNullOrWhiteSpace(RouteQueryString.TryToGet("show")))
						Router.Replace(url);
					else
						Router.Push(url);
				}
			});

			// Shows a loading card until a nav link's selection handler sets real content.
			_rightContainer = UI.Raw();
			_rightContainer.Content(UI.BackgroundArea(UI.Card(UI.TextBlock(t("Loading...")))
				.P(32))
				.S());

			_container = UI.HubStack(t("Natural Language Processing"), "#/admin/settings/nlp", "#/admin/home")
				.Section(UI.Defer(_openNav, openNav => UI.SplitView()
					.NoSplitter()
					.LeftIsSmaller(200.px())
					.Left(CreateNav(openNav).S(), "")
					.Right(_rightContainer.Scroll(), "")
					.S()
					.AsTask()).S(),
					true);

		}

		IComponent CreateNav(string openNav)
		{
			// Filled as each NavChild is built, so the selection handlers can look up a page by
			// its path.
			Dictionary<string, ISettingsPage> settingsToPage = new Dictionary<string, ISettingsPage>();
			Nav.NavLink NavChild(ISettingsPage settingsPage)
			{
				settingsToPage[settingsPage.Path] = settingsPage;
				return NavChildNoPage(settingsPage.Path, settingsPage.Name, true, settingsPage.Icon);
			}
			Nav.NavLink NavChildNoPage(string navId, string text, bool selectable, UIcons? icon = null, string strIcon = null)
			{
				var nav = UI.Button(text)
					.Regular()
					.TextLeft()
					.WS();
				nav.NoHover();
				if (icon != null)
					nav.SetIcon(icon.Value);
				else if (strIcon != null)
					nav.SetIcon(strIcon.AppendStyle());

				var link = UI.Link("#/admin/settings/nlp?show=" + EncodeURIComponent(navId), nav);

				var child = UI.NavLink(link.WS());
				if (selectable)
				{
					child.OnSelected(_ =>
					{
						// A different tab only updates the observable, which re-renders the
						// deferred view with that value.
						if (!_openNav.Value.StartsWith(navId))
						{
							_openNav.Value = navId;
						}
						else
						{
							// For openNav "models/a/b" the page key is "models" and "a/b" is
							// passed to CreateView as the sub-path.
							var remaining = openNav.Split('/').Skip(1).ToArray();
							IComponent content;
							string title = "Unknown";
							if (settingsToPage.TryGetValue(openNav.Split('/')[0], out var page))
							{
								title = page.Name;
								content = UI.Defer(async () => (await page.CreateView(string.Join("/", remaining), new List<ISettingsPage>()))
								.S()).S();
							}
							else
							{
								content = UI.BackgroundArea(UI.Card(UI.TextBlock("Not Found: " + navId).Danger())
								.P(32))
								.S();
							}

							App.SetPageTitle(t($"NLP Hub - {title}"));
							_rightContainer.Content(content);
						}
					});
				}

				// Prefix match, so a value like "models/a" still marks the "models" link.
				child.SelectedOrExpandedIf(openNav.StartsWith(navId));
				return child.WS();
			}


			return UI.Stack(Stack.Orientation.Vertical)
				.Children(
				UI.Nav()
					.Background("transparent")
					.Compact()
					.SelectMarkerOnRight()
					.NoLinkStyle()
					.InlineContent(_HorizontalSeparator(t("Pipelines"))
						)
					.Links(
						NavChild(new PipelineSettings(false)),
						NavChild(new ModelsSettings()),
						NavChild(new EntitySettings(false)),
						NavChild(new ReparsingSettings())
						)
				).S()
				.InvisibleScroll();
		}

		public dom.HTMLElement Render() => _container.Render();


		/// <summary>
		/// Small, centred secondary-text separator used as a group heading in the navigation.
		/// </summary>
		internal static HorizontalSeparator _HorizontalSeparator(string text) => UI
			.HorizontalSeparator(
				UI.TextBlock(text)
				.XSmall()
				.SemiBold()
				.Secondary()
			)
			.Center();
	}
}
