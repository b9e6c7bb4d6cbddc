/*
 * Renders an editor for the server's search parameters behind a loading placeholder. The
 * observable field starts as null and a background load fills it. The deferred area re-renders on
 * each change and shows the editor once a value is present. Saving sends the edited holder, then
 * reloads from the server, which replaces the field's value and rebuilds the editor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tesserae;
using TNT;
using Mosaik.Schema;

namespace Mosaik.Settings;

class SearchParametersSettings : ISettingsPage
{
	public string Path => "search-settings";
	public string Name => "Search Parameters".t();
	public string Title => Name;

	public string Description => "Configure search parameters".t();

	public UIcons Icon => UIcons.Search;

	SettableObservable<SettingsHolder> _settingsHolder;

	public async Task<IComponent> CreateView(string path, List<ISettingsPage> visibleSettings)
	{
		visibleSettings.Add(this);

		return CreateDeferedArea();
	}

	IComponent CreateDeferedArea()
	{
		_settingsHolder = new(null);

		LoadSettingsAsync().FireAndForget();

		return UI.Defer(_settingsHolder, settings => UI.If(settings == null, () => UI.CenteredCardWithBackground(UI.TextBlock("Loading...".t())), () => RenderSettings(settings)).AsTask()).S();
	}

	IComponent RenderSettings(SettingsHolder settings)
	{
		var validator = UI.Validator();

		var btnSave = UI.Button("Save")
			.SetIcon(UIcons.Save)
			.Primary();

		var r = UI.Stack(Stack.Orientation.Vertical).S()
				.Children(Components.SettingsHolderEditor.Create(validator, settings), UI.Raw().H(10.px()).Grow(1), btnSave);

		// Save stays disabled while the form is invalid, and Revalidate applies that state at once
		// rather than waiting for the first edit.
		validator.OnValidation(validity => btnSave.Disabled(validity == ValidationState.Invalid));
		validator.Revalidate();

		btnSave.OnClickSpinWhile(async () =>
		{
			if (validator.IsValid)
				await SaveSettingsAsync(settings);
		});

		return r;
	}

	async Task LoadSettingsAsync()
	{
		var sh = await API.Search.GetSearchParameters();

		_settingsHolder.Value = sh;
	}

	async Task SaveSettingsAsync(SettingsHolder settings)
	{
		try
		{
			await API.Search.SetSearchParameters(settings);

			UI.Toast().Success("Settings updated".t());

			await LoadSettingsAsync();
		}
		catch (Exception E)
		{
			Components.Alert.Error("Failed to save settings".t(), E.Message);
		}
	}
}
