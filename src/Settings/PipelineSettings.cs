/*
 * Builds the pipelines settings page: it loads the pipeline list from the NLP API into an
 * observable list and renders it as a searchable list with a "New Pipeline" button. When the page
 * is built with onlyForSearch, only pipelines with UsedForSearch set are kept. The create dialog
 * suggests a name from the chosen language and intended use, then creates the pipeline and calls
 * the refresh action so the list is fetched again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static H5.Core.dom;
using Mosaik.API;
using Mosaik.Components;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using TNT;

namespace Mosaik.Settings
{
	class PipelineSettings : ISettingsPage
	{
		/// <summary>
		/// When true, the list is filtered down to pipelines flagged UsedForSearch.
		/// </summary>
		readonly bool _onlyForSearch;
		public PipelineSettings(bool onlyForSearch = false)
		{
			_onlyForSearch = onlyForSearch;
		}
		
		public string Path { get; } = "pipelines";
		public string Name { get; } = T.t("Pipelines");
		public string Title => Name;
		public string Description { get; } = T.t("Configure pipelines for parsing data, and models used on them");
		public UIcons Icon { get; } = UIcons.Linter;
		
		public async Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
		{
			visibleSettings.Add(this);

			var obsPipelines = new ObservableList<PipelineInfo>();
			async Task RefreshListInner()
			{
				var pipelines = await NLP.GetPipelines();
				// The list is cleared only after the fetch returns, so the previous entries stay
				// visible while the request is in flight.
				obsPipelines.Clear();

				if (_onlyForSearch)
					obsPipelines.AddRange(pipelines.Where(p => p.UsedForSearch));
				else
					obsPipelines.AddRange(pipelines);
			}
			// Wraps the async reload as a plain Action so pipeline rows and the create dialog can
			// ask for a reload without awaiting it.
			void RefreshList()
			{
				RefreshListInner().FireAndForget();
			}
			// Not awaited, so the view returns at once with an empty list that fills in once the
			// fetch completes.
			RefreshListInner().FireAndForget();
			
			return UI.Defer(obsPipelines, pipelines =>
			{
				return CreatePipelinesSearch(pipelines, RefreshList).AsTask();
			}).S();
		}

		static IComponent CreatePipelinesSearch(IReadOnlyList<PipelineInfo> pipelines, Action refresh)
		{
			// These captured locals, and suggestedName, belong to this rendered list, so every
			// dialog opened from it sees values left by earlier dialogs.
			bool isForSearch = false;
			Language selectedLanguage = Language.Da;
			string GetSuggestedName() => Mosaik.API.NLP.GetSuggestedNameForNewPipeline(pipelines,
				selectedLanguage, isForSearch);
			string suggestedName = GetSuggestedName();
			
			void CreatePipeline()
			{
				var md = UI.Modal(T.t("Create pipeline"));
				var validator = UI.Validator();
				var name = UI.TextBox(suggestedName).SetPlaceholder(T.t("Pipeline Name")).Required().Validation(Validation.NotEmpty, validator);
				var usage = UI.ChoiceGroup(T.t("Intended use")).Choices(new[]
				{
					UI.Choice(T.t("Data parsing")).Selected().OnSelected(_ =>
					{
						// The flag is set before UpdateName so the new suggestion reflects the
						// chosen use.
						isForSearch = false;
						UpdateName(name);
					}),
					UI.Choice(T.t("Search Query parsing")).OnSelected(_ =>
					{
						isForSearch = true;
						UpdateName(name);
					}),
				});
				var lang = Mosaik.UI.LanguagesSingleSelectDropdown(currentlySelectedLanguage: selectedLanguage); // One could argue for a per-user setting here, so you dont have to select the same language over and over again..
				lang.AsObservable().Observe(newlySelectedLanguage =>
				{
					selectedLanguage = newlySelectedLanguage.Value;
					UpdateName(name);
				});
				
				var btn = UI.Button(T.t("Create")).Primary().SetIcon(UIcons.Add).OnClick((_, __) =>
				{
					if (!validator.IsValid)
						return;
					
					// If no language is selected, GetValueOrDefault passes the default Language
					// value; the name is trimmed before it is sent.
					CreateInner(lang.SelectedItem.GetValueOrDefault(), name.Text.Trim(), md).FireAndForget();
				});

				md.Content(UI.Stack(Stack.Orientation.Vertical).S().Children(
					UI.Label(T.t("Name:")).Inline().AutoWidth().SetContent(name),
					UI.Label(T.t("Language:")).Inline().AutoWidth().SetContent(
						lang
					),
					usage,
					btn
				)).Width(400.px()).Dark().Show();

				// Replaces the text only while it still equals the last suggestion; if the user
				// typed "my-pipe", a language change leaves it as it is.
				void UpdateName(TextBox name)
				{
					if (name.Text != suggestedName)
						return;

					suggestedName = GetSuggestedName();
					name.Text = suggestedName;
				}

				async Task CreateInner(Language language, string pipeName, Modal modal)
				{
					// The hide, toast and refresh steps run only after this call completes without
					// throwing.
					await NLP.CreatePipeline(language, pipeName, isForSearch);
				
					modal.Hide();
					UI.Toast().Success(T.t("Pipeline created"));
					refresh();
				}
			}

			var createBtn = UI.Button(T.t("New Pipeline")).SetIcon(UIcons.Add, size: TextSize.Smaller).OnClick(CreatePipeline).Compact();
			return UI.Stack(Stack.Orientation.Vertical).S()
				.Children(
					UI.SearchableList(pipelines.Select(p => new SearchablePipeline(p, refresh)).ToArray())
						.AfterSearchBox(createBtn)
						.Height(100.px()).Grow()
				);
		}
	}
}
