// A stand-in of the game engine's framework: a plain drawable tree that draws nothing. It holds
// only the members that the patch calls. Sizes, positions and colours are plain values; one frame
// (UpdateSubTree on the root) loads, runs queued actions and updates each drawable, then its children.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using osu.Framework.Allocation;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Textures;
using osu.Framework.Input.Events;
using osuTK;
using osuTK.Input;

namespace osu.Framework.Graphics
{
    [Flags]
    public enum Axes { None = 0, X = 1, Y = 2, Both = X | Y }

    public enum Anchor { TopLeft, TopCentre, TopRight, CentreLeft, Centre, CentreRight, BottomLeft, BottomCentre, BottomRight }

    public enum FillDirection { Horizontal, Vertical }

    public enum Direction { Horizontal, Vertical }

    public enum FillMode { Stretch, Fill }

    public enum LoadState { NotLoaded, Loaded }

    public readonly record struct Colour4(float R, float G, float B, float A)
    {
        public static Colour4 White => new Colour4(1, 1, 1, 1);

        /// <summary>
        /// Reads only the last six hex digits and fixes alpha at 1. osu-framework also accepts
        /// three-, four- and eight-digit forms and takes alpha from them.
        /// </summary>
        public static Colour4 FromHex(string hex)
        {
            var value = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Colour4((value >> 16 & 0xff) / 255f, (value >> 8 & 0xff) / 255f, (value & 0xff) / 255f, 1);
        }
    }

    public struct MarginPadding
    {
        public float Top, Bottom, Left, Right;

        public float Horizontal { set => Left = Right = value; }

        public float Vertical { set => Top = Bottom = value; }
    }

    public class Drawable
    {
        private static readonly LargeTextureStore textures = new LargeTextureStore();
        private readonly Queue<Action> scheduled = new Queue<Action>();

        public float Alpha { get; set; } = 1;
        public bool AlwaysPresent { get; set; }
        public bool IsPresent => AlwaysPresent || Alpha > 0;
        public Anchor Anchor { get; set; }
        public Anchor Origin { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Depth { get; set; }
        public float Rotation { get; set; }
        public Axes RelativeSizeAxes { get; set; }
        public Colour4 Colour { get; set; } = Colour4.White;
        public MarginPadding Margin { get; set; }
        public MarginPadding Padding { get; set; }
        public FillMode FillMode { get; set; }
        public Vector2 DrawSize => new Vector2(Width, Height);
        public LoadState LoadState { get; private set; }
        public Container Parent { get; internal set; }

        /// <summary>
        /// Queues the action for this drawable's next frame; any thread may call it.
        /// </summary>
        protected internal void Schedule(Action action)
        {
            lock (scheduled)
                scheduled.Enqueue(action);
        }

        public virtual void Hide() => Alpha = 0;

        public bool TriggerEvent(KeyDownEvent e) => OnKeyDown(e);

        protected virtual bool OnKeyDown(KeyDownEvent e) => false;

        protected virtual void Update()
        {
        }

        /// <summary>
        /// Runs one frame for this drawable. On the root it first makes the frame context the
        /// thread's SynchronizationContext and runs what was posted to it.
        /// </summary>
        public virtual void UpdateSubTree()
        {
            if (Parent == null)
            {
                if (SynchronizationContext.Current != FrameContext.Instance)
                    SynchronizationContext.SetSynchronizationContext(FrameContext.Instance);
                FrameContext.Instance.RunPosted();
            }

            if (LoadState == LoadState.NotLoaded)
            {
                LoadState = LoadState.Loaded;
                var types = new List<Type>();
                for (var type = GetType(); type != null; type = type.BaseType)
                    types.Insert(0, type);
                foreach (var loader in types.SelectMany(t => t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                             .Where(m => m.IsDefined(typeof(BackgroundDependencyLoaderAttribute))))
                    loader.Invoke(this, loader.GetParameters().Select(_ => (object)textures).ToArray());
            }

            Action[] actions;
            lock (scheduled)
            {
                actions = scheduled.ToArray();
                scheduled.Clear();
            }

            foreach (var action in actions)
                action();
            Update();
        }

        /// <summary>
        /// Queues what is posted from the frame thread's awaits for its next frame.
        /// </summary>
        private sealed class FrameContext : SynchronizationContext
        {
            public static readonly FrameContext Instance = new FrameContext();
            private readonly Queue<(SendOrPostCallback Callback, object State)> posted = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (posted)
                    posted.Enqueue((d, state));
            }

            public void RunPosted()
            {
                (SendOrPostCallback Callback, object State)[] batch;
                lock (posted)
                {
                    batch = posted.ToArray();
                    posted.Clear();
                }

                foreach (var (callback, state) in batch)
                    callback(state);
            }
        }
    }
}

namespace osu.Framework.Graphics.Containers
{
    public class Container : Drawable
    {
        private readonly List<Drawable> children = new List<Drawable>();

        public Axes AutoSizeAxes { get; set; }
        public bool Masking { get; set; }
        public float CornerRadius { get; set; }

        public IReadOnlyList<Drawable> Children
        {
            get => children;
            set
            {
                Clear();
                foreach (var drawable in value)
                    Add(drawable);
            }
        }

        public IReadOnlyList<Drawable> InternalChildren
        {
            get => children;
            set => Children = value;
        }

        public Drawable Child
        {
            get => children.Single();
            set => Children = new[] { value };
        }

        /// <summary>
        /// The drawable is appended with no check for an existing parent, and Depth is not used, so
        /// Children stay in the order they were added. osu-framework throws when the drawable
        /// already has a parent and keeps children sorted by Depth.
        /// </summary>
        public void Add(Drawable drawable)
        {
            drawable.Parent = this;
            children.Add(drawable);
        }

        /// <summary>
        /// disposeImmediately is ignored and nothing is disposed, unlike osu-framework, which
        /// disposes the drawable when it is true.
        /// </summary>
        public void Remove(Drawable drawable, bool disposeImmediately)
        {
            if (children.Remove(drawable))
                drawable.Parent = null;
        }

        /// <summary>
        /// Children are detached but never disposed, unlike osu-framework, whose parameterless
        /// Clear disposes them.
        /// </summary>
        public void Clear()
        {
            foreach (var drawable in children)
                drawable.Parent = null;
            children.Clear();
        }

        public override void UpdateSubTree()
        {
            base.UpdateSubTree();
            foreach (var child in children.ToArray())
                child.UpdateSubTree();
        }
    }

    public class FillFlowContainer : Container
    {
        public FillDirection Direction { get; set; }
        public Vector2 Spacing { get; set; }
    }

    public class BasicScrollContainer : Container
    {
        public BasicScrollContainer(Direction scrollDirection)
        {
            ScrollDirection = scrollDirection;
        }

        public Direction ScrollDirection { get; }
    }

    public class ClickableContainer : Container
    {
        public Action Action { get; set; }
    }

    public enum GridSizeMode { Distributed, AutoSize }

    public class Dimension
    {
        public Dimension(GridSizeMode mode = GridSizeMode.Distributed)
        {
            Mode = mode;
        }

        public GridSizeMode Mode { get; }
    }

    public class GridContainer : Container
    {
        public Dimension[] ColumnDimensions { get; set; }
        public Dimension[] RowDimensions { get; set; }

        /// <summary>
        /// The cells, row by row; each one becomes a child.
        /// </summary>
        public Drawable[][] Content
        {
            // Null cells are dropped and no grid layout is kept. osu-framework wraps each cell in
            // its own cell container and treats null as an empty cell.
            set => Children = value.SelectMany(row => row).Where(cell => cell != null).ToArray();
        }
    }
}

namespace osu.Framework.Graphics.Shapes
{
    public class Box : Drawable
    {
    }
}

namespace osu.Framework.Graphics.Sprites
{
    public readonly struct FontUsage
    {
        public FontUsage(float size)
        {
            Size = size;
        }

        public float Size { get; }
    }

    public readonly record struct IconUsage(string Name);

    public static class FontAwesome
    {
        public static class Solid
        {
            public static IconUsage Palette => new IconUsage("palette");
        }
    }

    public class SpriteText : Drawable
    {
        public string Text { get; set; } = "";
        public FontUsage Font { get; set; }
        public bool Truncate { get; set; }
    }

    public class Sprite : Drawable
    {
        public Texture Texture { get; set; }
    }

    public class SpriteIcon : Drawable
    {
        public IconUsage Icon { get; set; }
    }
}

namespace osu.Framework.Graphics.Textures
{
    /// <summary>
    /// A blank texture: nothing is drawn.
    /// </summary>
    public class Texture
    {
    }

    /// <summary>
    /// Gives a blank texture for any address and downloads nothing.
    /// </summary>
    public class LargeTextureStore
    {
        /// <summary>
        /// Never null, unlike osu-framework's store, which gives null when the texture cannot be
        /// loaded.
        /// </summary>
        public Texture Get(string url) => new Texture();
    }
}

namespace osu.Framework.Graphics.UserInterface
{
    public class MenuItem
    {
        public MenuItem(string text, Action action)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }
        public Action Action { get; }
    }

    public class TextBox : Drawable
    {
        public string Text { get; set; } = "";
        public string PlaceholderText { get; set; }

        protected virtual void OnTextCommitted(bool textChanged)
        {
        }

        /// <summary>
        /// Enter commits the text.
        /// </summary>
        protected override bool OnKeyDown(KeyDownEvent e)
        {
            if (e.Key != Key.Enter)
                return false;
            // textChanged is always true here, unlike osu-framework, which reports whether the
            // text changed since the last commit.
            OnTextCommitted(true);
            return true;
        }
    }
}

namespace osu.Framework.Input.Events
{
    public class KeyDownEvent
    {
        public KeyDownEvent(Key key)
        {
            Key = key;
        }

        public Key Key { get; }
    }
}

namespace osu.Framework.Allocation
{
    /// <summary>
    /// Marks the method that a drawable's first frame runs once, with its dependencies.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class BackgroundDependencyLoaderAttribute : Attribute
    {
    }
}

namespace osu.Framework.Bindables
{
    public class ValueChangedEvent<T>
    {
        public ValueChangedEvent(T newValue)
        {
            NewValue = newValue;
        }

        public T NewValue { get; }
    }

    public class Bindable<T>
    {
        private readonly List<Action<ValueChangedEvent<T>>> handlers = new List<Action<ValueChangedEvent<T>>>();
        private T value;

        public Bindable(T defaultValue = default)
        {
            value = defaultValue;
        }

        /// <summary>
        /// Each change calls every handler with the new value.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                foreach (var handler in handlers.ToArray())
                    handler(new ValueChangedEvent<T>(value));
            }
        }

        public void BindValueChanged(Action<ValueChangedEvent<T>> onChange, bool runOnceImmediately = false)
        {
            handlers.Add(onChange);
            if (runOnceImmediately)
                onChange(new ValueChangedEvent<T>(value));
        }
    }
}

namespace osu.Framework.Localisation
{
    public readonly struct LocalisableString
    {
        private readonly string text;

        public LocalisableString(string text)
        {
            this.text = text;
        }

        public static implicit operator LocalisableString(string text) => new LocalisableString(text);

        public override string ToString() => text ?? "";
    }
}

namespace osuTK
{
    public readonly record struct Vector2(float X, float Y);
}

namespace osuTK.Input
{
    public enum Key { Enter, Escape }
}
