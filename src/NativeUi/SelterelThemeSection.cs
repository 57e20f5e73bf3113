/*
 * Adds a theme dropdown as the first settings section and stores the chosen value as lowercase
 * text in a file beside the game binaries. On load it reads that file into a bindable and uses the
 * Selterel theme when the file is missing, unreadable or unparseable. Changes made after the first
 * value is pushed rewrite the file and show a restart notice, but the running interface is not
 * rethemed. The patch method inserts the section only when the sequence it receives is a List.
 */
using System;
using osu.Framework.Allocation;
using osu.Framework.Bindables;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Sprites;
using osu.Framework.Localisation;
using osu.Game.Overlays.Settings;

namespace Selterel.NativeUi
{
    /// <summary>
    /// Settings panel entry for the Selterel theme. Writes selterel-theme.txt next to the game binaries.
    /// Selecting a theme while the game is running only takes effect on next launch.
    /// </summary>
    public class SelterelThemeSection : SettingsSection
    {
        private static string ThemeFile => System.IO.Path.Combine(AppContext.BaseDirectory, "selterel-theme.txt");

        public override LocalisableString Header => "Selterel theme";

        public override Drawable CreateIcon() => new SpriteIcon { Icon = FontAwesome.Solid.Palette };

        [BackgroundDependencyLoader]
        private void load()
        {
            var current = new Bindable<SelterelTheme>(loadTheme());

            var dropdown = new SettingsEnumDropdown<SelterelTheme>
            {
                LabelText = "Interface theme",
                Current = current
            };

            // Because BindValueChanged runs with runImmediately true, the callback fires once
            // straight away with the loaded value, and this flag swallows that call.
            bool initialized = false;
            current.BindValueChanged(change =>
            {
                if (!initialized)
                {
                    // Skip the initial state push so opening the panel is not a disk write.
                    initialized = true;
                    return;
                }

                // Enum names are written in lowercase, for example Selterel becomes selterel.
                // loadTheme parses case-insensitively, so the value reads back correctly.
                System.IO.File.WriteAllText(ThemeFile, change.NewValue.ToString().ToLowerInvariant());
                dropdown.SetNoticeText("Restart lazer to apply the theme.");
            }, true);

            Add(dropdown);
        }

        private static SelterelTheme loadTheme()
        {
            try
            {
                // Trim removes a trailing newline from a hand-edited file. Any IO failure lands in
                // the catch.
                return Enum.TryParse(System.IO.File.ReadAllText(ThemeFile).Trim(), true, out SelterelTheme theme)
                    ? theme
                    : SelterelTheme.Selterel;
            }
            catch
            {
                return SelterelTheme.Selterel;
            }
        }
    }
}
