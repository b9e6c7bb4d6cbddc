/*
 * Builds a five-step modal wizard that defines and creates a pattern spotter model: patterns and
 * language, data type, where to capture, search settings, then review. One observable holds the
 * current step, and every change to it re-renders the breadcrumb, the page, the help and the step
 * button. Each page's done callback sets that observable to the next step. Two observables created
 * once carry state across re-renders: one holds the language and patterns, the other holds the
 * schema and capture data passed to the later pages. The pattern page also lists common token
 * shapes for the chosen language, filtered by a frequency band, which can be added as single-token
 * patterns.
 */
using H5;
using Mosaik.Components.NLP.PatternSpotter;
using Mosaik.Schema;
using Mosaik.Schema.NLP;
using Mosaik.Settings;
using System;
using System.Linq;
using Tesserae;
using static H5.Core.dom;
using Mosaik.API;
using static Mosaik.Components.QuickActions.CaptureComponents;
using static Mosaik.UI;
using static Tesserae.UI;

namespace Mosaik.Components.QuickActions
{
	using UI = Tesserae.UI;

	public static class PatternSpotterCapture
	{
		enum PatternSpotterQuickActionPages
		{
			Pattern,
			Schema,
			Capture,
			SearchSettings,
			Review
		}

		/// <summary>
		/// The review step's done callback hides this modal, which is sized to 90% of the viewport
		/// width and 80% of its height.
		/// </summary>
		internal static void ShowSpotterExperiments()
		{
			var md = UI.Modal("Pattern Spotter Quick Action").W(90.vw()).H(80.vh());
			md.Content(SpotterExperimentsComponent(() => md.Hide()));
			md.Show();
		}

		static IComponent SpotterExperimentsComponent(Action onDone)
		{
			var flowPages = new[]
			{
				PatternSpotterQuickActionPages.Pattern,
				PatternSpotterQuickActionPages.Schema,
				PatternSpotterQuickActionPages.Capture,
				PatternSpotterQuickActionPages.SearchSettings,
				PatternSpotterQuickActionPages.Review
			};

			// Breadcrumb buttons are enabled only for steps already visited, so the user can go
			// back freely but can move forward only through each page's own button.
			var visitedSteps = flowPages.ToDictionary(p => p, p => false);

			var selectedPage = flowPages.First().AsSettable();
			// The first step is marked by hand because ObserveFutureChanges fires only on later
			// values, not on the starting one.
			visitedSteps[flowPages.First()] = true;

			selectedPage.ObserveFutureChanges(currentSelectedPage => visitedSteps[currentSelectedPage] = true);

			// Both observables are created outside the deferred render, so their values survive
			// every page switch. modelDataObs feeds the review step's model creation, and dataObs
			// is shared by the schema, capture, search settings and review pages.
			var modelDataObs = new PatternSpotterQuickActionData().AsSettable();
			var dataObs = new EntityCaptureBaseData().AsSettable();

			// The whole body is rebuilt for each value of selectedPage, so nav, page, help and
			// buttons always belong to the current step.
			return selectedPage.Defer(async currentSelectedPage =>
			{
				var nav = Breadcrumb()
					.Items(flowPages.Select(p =>
					{
						var btn = Button("");
						switch (p)
						{
							case PatternSpotterQuickActionPages.Pattern:
								btn.SetText(t("Define Patterns"));
								break;
							case PatternSpotterQuickActionPages.Schema:
								btn.SetText(t("Data Type"));
								break;
							case PatternSpotterQuickActionPages.Capture:
								btn.SetText(t("Where to Capture"));
								break;
							case PatternSpotterQuickActionPages.SearchSettings:
								btn.SetText(t("Search Settings"));
								break;
							case PatternSpotterQuickActionPages.Review:
								btn.SetText(t("Review"));
								break;
						}

						if (visitedSteps[p])
						{
							// The current step is shown as a link with no handler. Any other
							// visited step navigates by setting selectedPage, which triggers a
							// re-render.
							if (p == currentSelectedPage)
								btn.Link();
							else
								btn.OnClick((b, e) =>
								{
									selectedPage.Value = p;
								});
						}
						else
							btn.Disabled();

						return btn;
					}).ToArray());

				// These are placeholders that each case replaces; the default branch covers enum
				// values without a case.
				IComponent page = Raw();
				IComponent help = Raw();
				IComponent buttons = Button("").Disabled();

				switch (currentSelectedPage)
				{
					case PatternSpotterQuickActionPages.Pattern:
						{
							(page, help, var btn) = PatternExplorationPage(modelDataObs, () => selectedPage.Value = PatternSpotterQuickActionPages.Schema);
							buttons = btn;
						}
						break;
					case PatternSpotterQuickActionPages.Schema:
						(page, help, buttons) = SchemaCreationPage(dataObs, () => selectedPage.Value = PatternSpotterQuickActionPages.Capture);
						break;
					// This dereferences dataObs.Value.Schema.Name, so Schema must be non-null by
					// the time this step is reached.
					case PatternSpotterQuickActionPages.Capture:
						(page, help, buttons) = CapturePage(dataObs, new LinkingInfoRule()
						{
							NodeType = dataObs.Value.Schema.Name,
							AddIfNotFound = true,
							EdgeTypeToEntity = "_Mentions",
							EdgeTypeToNode = "_AppearsIn"
						}, () => selectedPage.Value = PatternSpotterQuickActionPages.SearchSettings);
						break;
					case PatternSpotterQuickActionPages.SearchSettings:
						{
							(page, help, var btn) = SearchSettingsPage(dataObs, () => selectedPage.Value = PatternSpotterQuickActionPages.Review);
							buttons = btn;
						}
						break;
					case PatternSpotterQuickActionPages.Review:
						{
							(page, help, var btn) = ReviewPage(async modal =>
							{
								// The steps run in order: create the model from the schema name
								// and the stored language to get an id, then attach the patterns
								// to that id. The id is handed back to the review page.
								modal.Message("Creating Model...").ProgressSpin();
								var id = await Mosaik.API.NLP.CreatePatternSpotterModel(dataObs.Value.Schema.Name, modelDataObs.Value.Language);
								await Mosaik.API.NLP.SetPatternsFor(id, modelDataObs.Value.Patterns);
								return id;
							}, dataObs, () => onDone());
							buttons = btn;
						}
						break;
					default:
						page = UI.BackgroundArea(UI.Card(UI.TextBlock(t("Action not defined"))));
						help = UI.TextBlock("");
						buttons = Button("").Disabled();
						break;
				}

				// Setting H to 10px with Grow(1) lets the page fill the remaining height instead
				// of sizing to its content, and the same approach is used for the help area's
				// width.
				return VStack()
					.S()
					.Children(
						nav,
						page.WS().H(10.px()).Grow(1),
						HStack()
							.Children(
								new CollapsableTooltip(help.WS())
									.W(10.px())
									.Grow(1),
								buttons));
			}).S();
		}

		internal class PatternSpotterQuickActionData : EntityCaptureBaseData
		{
			/// <summary>
			/// This stays null until a test run or the Next button on the pattern page writes a
			/// snapshot of the edited patterns.
			/// </summary>
			public SerializableMatchingPattern[] Patterns = null;
			public Language Language = Language.English;
		}

		static (IComponent, IComponent, Button) PatternExplorationPage(SettableObservable<PatternSpotterQuickActionData> modelDataObs, Action onDone)
		{
			var observablePatterns = new ObservableList<ObservableMatchingPattern>();

			// Every later selection is copied into modelDataObs, with English as the fallback when
			// nothing is selected.
			var lang = LanguagesSingleSelectDropdown(null, modelDataObs.Value.Language);
			lang.AsObservable().ObserveFutureChanges(langOpt =>
			{
				modelDataObs.Update(data => data.Language = langOpt.GetValueOrDefault(Language.English));
			});

			var testView = CreateTestView(new PatternEditor(observablePatterns),
				request =>
				{
					// A test run falls back to Language.Any when nothing is selected, while the
					// stored language falls back to English. Each test also snapshots the current
					// patterns into modelDataObs.
					request.Language = (LanguageDTO)lang.SelectedItem.GetValueOrDefault(Language.Any);
					request.Model = new TemporaryModel()
					{
						PatternSpotterPatterns = observablePatterns.Select(p => p.ToResponse()).ToArray(),
					};

					modelDataObs.Update(modelData =>
					{
						modelData.Patterns = observablePatterns.Value.Select(p => p.ToResponse()).ToArray();
					});
				});

			testView.Pivot("", PivotTitle(t("Interesting Patterns")), () =>
			{
				return RenderInterestingPatterns(lang.AsObservable(), observablePatterns);
			});

			return (
				VStack()
					.Children
					(
						Label(t("Language:")).Inline().AutoWidth().SetContent(lang).PB(8),
						testView.WS().H(10.px()).Grow(1)
					),
				HStack()
					.AlignItemsCenter()
					.JustifyContent(ItemJustify.Between)
					.Children(
						Tiny(UI.TextBlock(t("Read more about the different model types"))).PR(8),
						UI.Link("https://docs.example", (Tiny(Button(t("on our docs")).Link().NoMargin().NoPadding()))).MarginRight(UnitSize.Auto())
						),
				Button("Next")
				.SetIcon(UIcons.ArrowRight, size: TextSize.Small)
					.Primary()
					.Primary().MarginLeft(UnitSize.Auto()).TextRight()
					.OnClick((b, e) =>
					{
						// The patterns are snapshotted again here, so edits made without running a
						// test still reach the review step.
						modelDataObs.Update(modelData =>
						{
							modelData.Patterns = observablePatterns.Value.Select(p => p.ToResponse()).ToArray();
						});

						onDone();
					}));
		}

		static IComponent RenderInterestingPatterns(Tesserae.IObservable<Optional<Language>> observable, ObservableList<ObservableMatchingPattern> observablePatterns)
		{
			// The common shapes are fetched again whenever the language changes, with English used
			// if none is selected.
			return observable.Defer(async lang =>
			{
				var patterns = await Mosaik.API.NLP.GetCommonShapes(lang.GetValueOrDefault(Language.English));

				// Each band is half-open, from ≤ frequency < to, and the starting band matches the
				// "Normal" item marked as selected. For example, 0.00005 falls in Normal because
				// 0.00001 ≤ 0.00005 < 0.0001.
				var obsFreq = new SettableObservable<(float from, float to)>((0.00001f, 0.0001f));

				var lessOrEqual = Dropdown().Items(
					DropdownItem("Very Rare", "").OnSelected((a) => { obsFreq.Value = (0, 0.000005f); }),
					DropdownItem("Rare", "").OnSelected((a) => { obsFreq.Value = (0.000005f, 0.00001f); }),
					DropdownItem("Normal", "").OnSelected((a) => { obsFreq.Value = (0.00001f, 0.0001f); }).Selected(),
					DropdownItem("Common", "").OnSelected((a) => { obsFreq.Value = (0.0001f, 0.001f); }),
					DropdownItem("Very Common", "").OnSelected((a) => { obsFreq.Value = (0.001f, 1); }));

				return VStack()
					.S()
					.Children(
						Label(t("Frequency")).Inline().SetContent(lessOrEqual),
						obsFreq.Defer(async freq =>
						{
							// Filtering runs on the list already fetched, so changing the band
							// re-renders only this inner list without calling the API again.
							var safePatterns = patterns.Where(p => p.Frequency >= freq.from && p.Frequency < freq.to).OrderByDescending(p => p.Frequency);

							return UI.SearchableGroupedList(safePatterns.Select(p => new SearchablePattern(p, observablePatterns)).ToArray(),
								group =>
								{
									return UI.HorizontalSeparator(UI.TextBlock(group).Secondary()).Left().PT(16);
								},
								33.percent(), 33.percent(), 33.percent()).S();
						}).WS().H(10.px()).Grow(1));
			}).S();
		}

		/// <summary>
		/// Each item is one shape, grouped by its compact-shape family. Its card is built once in
		/// the constructor and reused by Render.
		/// </summary>
		internal class SearchablePattern : ISearchableGroupedItem
		{
			private readonly ShapeAndExamples _se;
			private readonly IComponent _rendered;
			private readonly string _group;

			public SearchablePattern(ShapeAndExamples se, ObservableList<ObservableMatchingPattern> observablePatterns)
			{
				_se = se;
				// The frequency is shown as its reciprocal with no decimals, so 0.0001 displays as
				// "1 in 10,000".
				_rendered = Card(
						HStack()
							.WS()
							.Children(
								Button("")
									.SetIcon(UIcons.Library, size: TextSize.Small)
									.Tooltip(t("Add to current pattern spotter definition"))
									.NoPadding()
									.OnClick((b, _) =>
									{
										AddShape(se.Shape, observablePatterns, b);
									}),
								Button("")
									.SetIcon(UIcons.Search, size: TextSize.Small)
									.Tooltip(t("Search for the examples captured here"))
									.NoPadding().OnClick(() =>
									{
										OpenSearch();
									}),
								VStack()
									.WS()
									.Children(
										UI.TextBlock(se.Shape).SemiBold().Primary(),
										UI.TextBlock(t($"1 in {1 / se.Frequency:n0}")).Secondary().Tiny(),
										UI.TextBlock(string.Join(", ", se.Examples)).Secondary().Tiny().WS()))
					).NoAnimation().Compact();

				_group = $"Family {se.CompactShape}";
			}

			void AddShape(string shape, ObservableList<ObservableMatchingPattern> observablePatterns, Button btn)
			{
				// A pattern is added only if no existing pattern is exactly one alternative
				// holding a single RegexSingleToken unit with this shape. A duplicate does nothing
				// and shows no toast.
				if (!observablePatterns.Any(omp => omp.Patterns.Count == 1 && omp.Patterns.Any(olp => olp.Count == 1 && olp.Any(pu => pu.Type == PatternUnitType.RegexSingleToken && pu.Shape == shape))))
				{
					observablePatterns.Add(new ObservableMatchingPattern()
					{
						Name = "",
						Patterns = new ObservableList<ObservableList<PatternUnit>>(false, new[]
						{
							new ObservableList<PatternUnit>(false, new PatternUnit
							{
								Type = PatternUnitType.RegexSingleToken,
								Shape = shape
							})
						})
					});

					btn.SetIcon(UIcons.ArrowRight, size: TextSize.Small).LightFade();

					UI.Toast().Success(t("Added to pattern definition"));
				}
			}

			void OpenSearch()
			{
				// The query ORs the quoted, cleaned examples, so the examples AB-12 and CD-34 give
				// ("AB-12") | ("CD-34").
				UI.Modal(t($"Examples for {_se.Shape}"))
					.Content(Mosaik.UI.SearchArea(true).NoSearchBox().SearchFor(new SearchRequest("")
					{
						Query = new SearchQuery() { Value = $"(\"{string.Join("\") | (\"", _se.Examples.Select(e => CleanSearchTerm(e)))}\")" }
					}).S())
					.LightDismiss()
					.Width(80.vw())
					.Height(80.vh())
					.Show();
			}

			static string CleanSearchTerm(string value)
			{
				// Splitting on the query operator and quote characters and joining the pieces
				// removes those characters, so O'Neil(x) becomes ONeilx.
				return string.Join("", value.Split('|', '&', '(', ')', '[', ']', '"', '\''));
			}

			public string Group => _group;

			public bool IsMatch(string searchTerm)
			{
				// The shape is matched against the raw term and is case-sensitive, while the
				// examples are matched case-insensitively against the lowercased term.
				var st = searchTerm.ToLower();
				return _se.Shape.Contains(searchTerm) || _se.Examples.Any(e => e.ToLower().Contains(st));
			}

			public IComponent Render() => _rendered;
		}
	}
}
