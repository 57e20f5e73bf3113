// A stand-in of the game library: the game's types that the patch calls, inherits or reaches by
// reflection and full type name, each with just what the patch reads. It draws and fetches nothing.
using System;
using osu.Framework.Bindables;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Sprites;
using osu.Framework.Graphics.UserInterface;
using osu.Framework.Localisation;
using osu.Game.Beatmaps;
using osu.Game.Overlays;

namespace osu.Game.Graphics.UserInterface
{
    public enum MenuItemType { Standard }

    public class OsuMenuItem : MenuItem
    {
        public OsuMenuItem(string text, MenuItemType type, Action action)
            : base(text, action)
        {
            Type = type;
        }

        public MenuItemType Type { get; }
    }

    public class OsuTextBox : TextBox
    {
    }
}

namespace osu.Game.Overlays.Settings
{
    public abstract class SettingsSection : Container
    {
        public abstract LocalisableString Header { get; }

        public abstract Drawable CreateIcon();
    }

    public class SettingsEnumDropdown<T> : Drawable
        where T : struct, Enum
    {
        public LocalisableString LabelText { get; set; }
        public Bindable<T> Current { get; set; } = new Bindable<T>();

        /// <summary>
        /// The text shown under the dropdown, kept where it can be read.
        /// </summary>
        public string NoticeText { get; private set; }

        public void SetNoticeText(string text) => NoticeText = text;
    }
}

namespace osu.Game.Overlays
{
    /// <summary>
    /// Tabbed overlays: the game fills them by setting Child from its update thread.
    /// </summary>
    public class RankingsOverlay : Container
    {
        public RankingsOverlay()
        {
            Child = new SpriteText { Text = "Rankings" };
        }
    }

    public class BeatmapListingOverlay : Container
    {
        public BeatmapListingOverlay()
        {
            Child = new SpriteText { Text = "Beatmap listing" };
        }
    }

    public class DashboardOverlay : Container
    {
        public DashboardOverlay()
        {
            Child = new SpriteText { Text = "Dashboard" };
        }
    }

    /// <summary>
    /// Overlays that hold their stock children in a private container of this base type.
    /// </summary>
    public abstract class OnlineOverlay : Container
    {
        private readonly Container content;

        protected OnlineOverlay(string stockTitle)
        {
            Add(content = new Container { Child = new SpriteText { Text = stockTitle } });
        }
    }

    public class UserProfileOverlay : OnlineOverlay
    {
        public UserProfileOverlay()
            : base("Player info")
        {
        }
    }

    public class BeatmapSetOverlay : OnlineOverlay
    {
        public BeatmapSetOverlay()
            : base("Beatmap info")
        {
        }

        /// <summary>
        /// The beatmap and set that the overlay was last asked to show.
        /// </summary>
        public int RequestedBeatmapId { get; private set; }
        public int RequestedBeatmapSetId { get; private set; }

        public void FetchAndShowBeatmap(int beatmapId) => RequestedBeatmapId = beatmapId;

        public void FetchAndShowBeatmapSet(int beatmapSetId) => RequestedBeatmapSetId = beatmapSetId;
    }
}

namespace osu.Game.Beatmaps
{
    public record BeatmapSetInfo(int OnlineID);

    public record BeatmapInfo(int OnlineID);

    public record WorkingBeatmap(BeatmapInfo BeatmapInfo);
}

namespace osu.Game.Screens.Select
{
    public record GroupedBeatmapSet(BeatmapSetInfo BeatmapSet);

    public class SongSelect
    {
        public Bindable<WorkingBeatmap> Beatmap { get; } = new Bindable<WorkingBeatmap>();
    }

    /// <summary>
    /// The song select's beatmap-set panel, whose context menu the patch extends.
    /// </summary>
    public class BeatmapSetPanel
    {
        private readonly GroupedBeatmapSet groupedBeatmapSet;

        public BeatmapSetPanel(int beatmapSetId, BeatmapSetOverlay beatmapOverlay, int selectedBeatmapId)
        {
            groupedBeatmapSet = new GroupedBeatmapSet(new BeatmapSetInfo(beatmapSetId));
            this.beatmapOverlay = beatmapOverlay;
            songSelect.Beatmap.Value = new WorkingBeatmap(new BeatmapInfo(selectedBeatmapId));
        }

        private BeatmapSetOverlay beatmapOverlay { get; }
        private SongSelect songSelect { get; } = new SongSelect();
    }
}
