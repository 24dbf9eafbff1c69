/*
 * The user settings saved and loaded again, a corrupt file, and unknown values put right.
 */
using truNC.Services;
using truNC.Tests.Helpers;
using Xunit;

namespace truNC.Tests.Services;

/// <summary>The settings as the program loads and saves them, in a folder set through TRUNC_TEST_SETTINGS_DIR.</summary>
public class UserSettingsTests
{
	/// <summary>
	/// The environment variable is process-wide, so every test that calls this points the settings
	/// at its own new folder and checks that DefaultFolder follows it.
	/// </summary>
	static string Folder()
	{
		var folder = TempFolder.Make();
		Environment.SetEnvironmentVariable(UserSettings.FolderOverrideVariable, folder);
		Assert.Equal(folder, UserSettings.DefaultFolder);
		return folder;
	}

	[Fact]
	public void Settings_are_saved_and_loaded_again_with_their_export_options()
	{
		var folder = Folder();
		// With no file in the folder yet, Load does not count as a read failure and gives the
		// default export options.
		var missing = UserSettings.Load(folder);
		Assert.False(missing.CouldNotRead);
		Assert.Null(missing.ExportOptions.BtlxVersion);

		// The edits are made on a clone and only reach the saved object through CopyFrom, before
		// Save.
		var edited = missing.Clone();
		edited.BtlVersion = UserSettings.Btlx;
		edited.Nc1ProfileOrder = UserSettings.CodeThenName;
		edited.DxfPrepend = "cut-";
		missing.CopyFrom(edited);
		Assert.True(missing.Save(folder));
		var options = UserSettings.Load(folder).ExportOptions;

		// The Btlx choice appears as BtlxVersion "2.3.1", and CodeThenName appears as
		// Nc1CodeBeforeName true.
		Assert.Equal(("2.3.1", true, "cut-"), (options.BtlxVersion, options.Nc1CodeBeforeName, options.DxfPrepend));
	}

	[Fact]
	public void A_corrupt_file_gives_the_defaults_and_unknown_values_are_put_right()
	{
		var folder = Folder();
		File.WriteAllText(Path.Combine(folder, UserSettings.FileName), "{ not json");
		var corrupt = UserSettings.Load(folder);
		Assert.True(corrupt.CouldNotRead);
		Assert.Equal(UserSettings.DefaultHighlightColour, corrupt.HighlightColour);

		// Each bad value falls back on its own: the colour "red" to the default, version "9" to
		// Btl106, "a/b" to "", a blank material to "NONE", while SortTree false is kept.
		File.WriteAllText(Path.Combine(folder, UserSettings.FileName),
			"""{ "HighlightColour": "red", "BtlVersion": "9", "DxfAppend": "a/b", "BtlNoMaterial": " ", "SortTree": false }""");
		var read = UserSettings.Load(folder);

		Assert.False(read.CouldNotRead);
		Assert.Equal((UserSettings.DefaultHighlightColour, UserSettings.Btl106, "", "NONE", false),
			(read.HighlightColour, read.BtlVersion, read.DxfAppend, read.BtlNoMaterial, read.SortTree));
	}
}
