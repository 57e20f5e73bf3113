using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using osu.Framework.Allocation;
using osu.Framework.Bindables;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Shapes;
using osu.Framework.Graphics.Sprites;
using osu.Framework.Graphics.Textures;
using osu.Framework.Input.Events;
using osu.Framework.Localisation;
using osu.Game.Graphics.UserInterface;
using osu.Game.Overlays.Settings;
using osuTK;

namespace Selterel.NativeUi;

public class GalveroSettingsSection : SettingsSection
{
    private static string ThemeFile => Path.Combine(AppContext.BaseDirectory, "selterel-theme.txt");
    public override LocalisableString Header => "Galvero";

    public override Drawable CreateIcon() => new SpriteIcon { Icon = FontAwesome.Solid.Palette };

    [BackgroundDependencyLoader]
    private void load()
    {
        // The stored theme seeds the bindable, so the dropdown opens on the saved choice; an
        // unreadable or unknown file value falls back to Selterel.
        var current = new Bindable<SelterelTheme>(loadTheme());
        var dropdown = new SettingsEnumDropdown<SelterelTheme>
        {
            LabelText = "Interface theme",
            Current = current
        };
        // BindValueChanged with runNow true fires once immediately; this flag swallows that first
        // call so opening the page never rewrites the file or shows the restart notice.
        bool initialized = false;
        current.BindValueChanged(change =>
        {
            if (!initialized)
            {
                initialized = true;
                return;
            }

            // The name is written lower-cased, and loadTheme parses case-insensitively, so the
            // round trip still matches the enum member.
            File.WriteAllText(ThemeFile, change.NewValue.ToString().ToLowerInvariant());
            // The theme is read only at startup, so a change takes effect after a restart.
            dropdown.SetNoticeText("Restart lazer to apply the theme.");
        }, true);
        Add(dropdown);
    }

    private static SelterelTheme loadTheme()
    {
        try
        {
            // Any read failure, such as a missing file, and any text that is not an enum name both
            // yield Selterel, so a bad file can never block loading.
            return Enum.TryParse(File.ReadAllText(ThemeFile).Trim(), true, out SelterelTheme theme) ? theme : SelterelTheme.Selterel;
        }
        catch
        {
            return SelterelTheme.Selterel;
        }
    }
}

public static class SelterelThemeSettingsPatch
{
    public static System.Collections.Generic.IEnumerable<SettingsSection> AddSection(System.Collections.Generic.IEnumerable<SettingsSection> sections)
    {
        // Only a concrete List can be modified in place; any other sequence is returned untouched.
        // The Any check keeps repeated calls from inserting a second section.
        if (sections is List<SettingsSection> list && !list.Any(section => section is GalveroSettingsSection))
            list.Insert(0, new GalveroSettingsSection());
        return sections;
    }
}
