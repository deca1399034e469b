/*
 * Attaches editor-side helpers to Visual Studio text buffers and views. ServiceRegistry is a
 * per-buffer store of objects keyed by their type. It is kept in the buffer's property bag and is
 * reached either from an ITextBuffer or, by reflection, from an IVsTextLines.
 * ViewHostElementManager finds the editor's multi-view DockPanel above an IWpfTextViewHost and
 * inserts WPF elements into it, queuing them until that panel can be found. For elements that are
 * ITextLineContainer, LineLayoutTracker caches the visible lines' positions in the element's
 * coordinates and pushes that cache, with any line count changes, to the element.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.Core.Tools;

/// <summary>
/// This class caches services for text buffers/views.
/// </summary>
public class ServiceRegistry
{
    public void Publish<PropType>(PropType service) where PropType : class
    {
        // Entries are keyed by the exact type argument, so Publish<IFoo>(x) is not visible to
        // Get<Foo>() or to Subscribe<Foo> callbacks. A later publish replaces the earlier object
        // and notifies the subscribers again.
        _properties[typeof(PropType)] = service;
        foreach (Delegate subscriber in _subscribers.GetOrDefault(typeof(PropType)).EnsureNotNull())
        {
            // Subscribers are stored as untyped Delegate, hence DynamicInvoke. An exception thrown
            // by a callback comes back wrapped in TargetInvocationException and stops the
            // remaining callbacks.
            subscriber.DynamicInvoke(new object[] { service });
        }
    }

    public PropType Get<PropType>() where PropType : class
    {
        return _properties.GetOrDefault(typeof(PropType)) as PropType;
    }

    public void Subscribe<PropType>(ServiceCallback<PropType> callback, bool Now = true) where PropType : class
    {
        // With Now true, the callback also runs at once with the current value, which may be null
        // if nothing was published for the type yet.
        _subscribers.GetOrInsertNew(typeof(PropType)).Add(callback);
        if (Now)
            callback(Get<PropType>());
    }

    public static ServiceRegistry FromTextLines(IVsTextLines lines)
    {
        // Returns null when the lines object carries no editor buffer under the fixed GUID key, or
        // when the reflection steps fail.
        IVsUserData userData = lines as IVsUserData;
        ServiceRegistry registry = null;
        if (userData != null)
        {
         
            Guid guid = new Guid("be120c41-d969-42a4-a4dd-912665a5bf13");
            object editorBuffer;

            userData.GetData(ref guid, out editorBuffer);

            if (editorBuffer != null)
            {
                try
                {
                    // The buffer is reached only as object, so its Properties bag and that bag's
                    // methods are found by reflection.
                    object properties = editorBuffer.GetType().GetProperty("Properties").GetValue(editorBuffer, new object[0]);
                    foreach (var m in properties.GetType().GetMethods())
                        if (!m.IsGenericMethod && m.Name == "GetProperty")
                            try
                            {
                                // Uses the first non-generic GetProperty; if it throws, the search
                                // stops with registry still null.
                                registry = m.Invoke(properties, new object[] { typeof(ServiceRegistry) }) as ServiceRegistry;
                                break;
                            }
                            catch
                            {
                                break;
                            }

                    foreach (var m in properties.GetType().GetMethods())
                        if (!m.IsGenericMethod && m.Name == "AddProperty")
                        {
                            // A new registry is added only when none was found, so later calls for
                            // the same buffer return that same instance.
                            if (registry == null)
                                m.Invoke(properties, new object[] { typeof(ServiceRegistry), registry = new ServiceRegistry() });
                            break;
                        }
                }
                catch
                {
                }
            }
        }

        return registry;
    }

    private readonly Dictionary<Type, List<Delegate>> _subscribers = new Dictionary<Type, List<Delegate>>();
    private readonly Dictionary<Type, object> _properties = new Dictionary<Type, object>();

    public static ServiceRegistry GetOrCreate(ITextView view, ITextBuffer buffer)
    {
        if (buffer.Properties.ContainsProperty(typeof(ServiceRegistry)))
        {
            // An entry under the key that is not a ServiceRegistry is removed below and replaced
            // with a fresh registry.
            var existing = buffer.Properties.GetProperty(typeof(ServiceRegistry)) as ServiceRegistry;
            if (existing != null)
                return existing;

            buffer.Properties.RemoveProperty(typeof(ServiceRegistry));
        }

        var registry = new ServiceRegistry();
        buffer.Properties.AddProperty(typeof(ServiceRegistry), registry);
        return registry;
    }

    public delegate void ServiceCallback<TService>(TService service);
};
class ViewHostElementManager : ObservableChildContainer
{
    public readonly IWpfTextViewHost Host;
    public Control HostControl { get { return Host.HostControl; } }

    /// <summary>
    /// _MultiEditorHost is the ancestor DockPanel found by FindEditorHost; while it is null, added
    /// elements wait in _PendingTopElementsField.
    /// </summary>
    DockPanel _MultiEditorHost;
    List<PendingElement> _PendingTopElementsField;

    public ViewHostElementManager(IWpfTextViewHost Host)
    {
        this.Host = Host;
        // Before the host control is in the visual tree, no ancestor can be found, so the search
        // is retried on Loaded.
        if (!FindEditorHost())
            Host.HostControl.Loaded += HostControl_Loaded;
    }

    void HostControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (FindEditorHost())
        {
            // Taking and clearing the queue in one exchange inserts each queued element once, and
            // later Loaded events find nothing queued. Registrations returned for the queued calls
            // still work, because their Dispose removes by element.
            var _PendingTopElements = Interlocked.Exchange(ref _PendingTopElementsField, null);
            if (_PendingTopElements != null)
                foreach (var el in _PendingTopElements)
                    AddElement(el.Element, el.PlaceFirst);
        }

    }

    bool FindEditorHost()
    {
        if (_MultiEditorHost != null)
            return true;

        // Walks up from the host control and matches the panel by its runtime type name.
        for (DependencyObject c = Host.HostControl; c != null; c = VisualTreeHelper.GetParent(c))
            if (c is DockPanel && c.GetType().Name == "WpfMultiViewHost")
            {
                _MultiEditorHost = c as DockPanel;
                return true;
            }

        return false;
    }

    public IDisposable AddElement(FrameworkElement el, bool AfterCompilerElements)
    {
        // The theme is installed even for elements that are only queued.
        PopupServices.GetDarkThemeManager().Install(el);
        if (_MultiEditorHost == null)
        {
            if (_PendingTopElementsField == null)
                _PendingTopElementsField = new List<PendingElement>();
            _PendingTopElementsField.Add(new PendingElement(el, AfterCompilerElements));
        }
        else
        {
            if (AfterCompilerElements)
            {
                // el goes before the first child from a different assembly, that is, after the
                // leading run of children from el's own assembly. Example: for children [A1, A2,
                // B] where A1 and A2 share el's assembly, pos becomes 2. If every child shares
                // el's assembly, pos stays 0 and el goes first.
                int pos = 0;

                for (int i = 0; i < _MultiEditorHost.Children.Count; i++)
                    if (_MultiEditorHost.Children[i].GetType().Assembly != el.GetType().Assembly)
                    {
                        pos = i;
                        break;
                    }

                // An insertion failure is ignored, and a registration is still returned.
                try
                {
                    _MultiEditorHost.Children.Insert(pos, el);
                }
                catch
                {
                }
            }
            else
                _MultiEditorHost.Children.Insert(0, el);


            var lineContainer = el as ITextLineContainer;
            // The tracker is not stored; its subscriptions to the view's events keep it alive.
            if (lineContainer != null)
                new LineLayoutTracker(Host.TextView, lineContainer);
        }

        return new ElementRegistration(this, el);
    }

    class ElementRegistration : IDisposable
    {
        readonly ViewHostElementManager _manager;
        readonly FrameworkElement _el;

        public ElementRegistration(ViewHostElementManager manager, FrameworkElement el)
        {
            _manager = manager;
            _el = el;
        }


        public void Dispose()
        {
            // A still-queued element is removed from the queue; once the panel exists, the element
            // is removed from the panel's children instead.
            if (_manager._MultiEditorHost == null)
                _manager._PendingTopElementsField?.RemoveAll(x=>x.Element == _el);
            _manager._MultiEditorHost?.Children.Remove(_el);
        }
    }

    struct PendingElement
    {
        public readonly FrameworkElement Element;
        /// <summary>
        /// Holds the AfterCompilerElements argument unchanged, and it is passed back as that same
        /// argument when the queue is flushed.
        /// </summary>
        public readonly bool PlaceFirst;

        public PendingElement(FrameworkElement el, bool AfterCompilerElements)
        {
            Element = el;
            PlaceFirst = AfterCompilerElements;
        }
    }

    class LineLayoutTracker
    {
        IWpfTextView _view;
        ITextLineContainer _translator;
        bool _Disposed;
        /// <summary>
        /// A value of -1 means no recorded top, so the next layout change does not match it and is
        /// not filtered out.
        /// </summary>
        double _LastViewportTop = -1;
        /// <summary>
        /// Holds one MappedTextLine per visible text line, in order, in the container element's
        /// coordinates.
        /// </summary>
        List<MappedTextLine> _CachedLines = new List<MappedTextLine>();

        public LineLayoutTracker(IWpfTextView View, ITextLineContainer translator)
        {
            _view = View;
            _translator = translator;
            _view.LayoutChanged += OnLayoutChangedOrSuspended;
            _view.TextBuffer.Changed += TextBuffer_Changed;
            View.VisualElement.Loaded += VisualElement_LoadedOrUnloaded;
            _translator.Element.Loaded += VisualElement_LoadedOrUnloaded;
            _translator.Disposed += _translator_Disposed;
            // Builds the initial cache; it stays empty while either element is unloaded, and
            // Loaded events rebuild it.
            CacheLayout(null);
        }

        void _translator_Disposed(object sender, EventArgs e)
        {
            _view.LayoutChanged -= OnLayoutChangedOrSuspended;
            _view.TextBuffer.Changed -= TextBuffer_Changed;
            _view.VisualElement.Loaded -= VisualElement_LoadedOrUnloaded;
            // _Disposed makes every later CacheLayout call return at once, including calls from
            // the container's Loaded handler, which stays attached.
            _Disposed = true;
        }

        void VisualElement_LoadedOrUnloaded(object sender, RoutedEventArgs e)
        {
            CacheLayout(null);
        }

        void TextBuffer_Changed(object sender, TextContentChangedEventArgs e)
        {
            List<LineCountChange> lineCountChanges = null;

            foreach (var x in e.Changes)
                if (x.LineCountDelta != 0)
                {
                    if (lineCountChanges == null)
                        lineCountChanges = new List<LineCountChange>();
                    var oldLine = e.Before.GetLineFromPosition(x.OldSpan.Start);
                    if (oldLine != null)
                        lineCountChanges.Add(new LineCountChange { FirstLine = oldLine.LineNumber, AddedLines = x.LineCountDelta, StartsOutside = (x.OldSpan.Start - (int)oldLine.Start == 0) });
                }

            if (lineCountChanges != null)
            {
                CacheLayout(lineCountChanges.ToArray());
                // Reset after CacheLayout, which stored the current top, so the layout event
                // following the edit is not filtered out.
                _LastViewportTop = -1;
            }
        }

        void OnLayoutChangedOrSuspended(object sender, TextViewLayoutChangedEventArgs e)
        {
            // There is nothing to map while the container is not in the visual tree.
            if (_translator.Element.IsLoaded == false)
                return;
            if (_view.ViewportTop == _LastViewportTop && e.NewOrReformattedLines.Count < 2)
                return;         //The editor seems to perform spurious reformats, reacting to which would cause caret blink on any updated line
            CacheLayout(null);
        }


        /// <summary>
        /// A null argument means no line count changes, and the container is then notified only if
        /// a cached line differs.
        /// </summary>
        void CacheLayout(params LineCountChange[] lineCountChanges)
        {
            if (_Disposed)
                return;


            try
            {
                var ViewportTop = _view.ViewportTop;
                var ViewportBottom = _view.ViewportBottom;

                // The top is recorded before the loaded check, so OnLayoutChangedOrSuspended
                // compares against it even when nothing was mapped.
                _LastViewportTop = ViewportTop;

                if (!(_view.VisualElement.IsLoaded && _translator.Element.IsLoaded))
                    return;

                int pos = -1;
                bool Updated = false;

                // Skips lines lying wholly above the viewport and stops at the first line starting
                // below it; partly visible lines are kept.
                foreach (var p in _view.TextViewLines)
                {
                    double yTop = p.TextTop;
                    double yBot = p.TextBottom;
                    if (yTop > ViewportBottom)
                        break;
                    if (yBot < ViewportTop)
                        continue;

                    // Text coordinates are shifted by ViewportTop into the view element's own
                    // coordinates, then translated into the container element's coordinates.
                    double top = _view.VisualElement.TranslatePoint(new Point(0, p.TextTop - ViewportTop), _translator.Element).Y;
                    double bottom = _view.VisualElement.TranslatePoint(new Point(0, p.TextBottom - ViewportTop), _translator.Element).Y;

                    pos++;

                    MappedTextLine ml = new MappedTextLine
                    {
                        Top = top,
                        Height = bottom - top,
                        LineNumber = p.Start.Snapshot.GetLineNumberFromPosition(p.Start.Position),
                    };

                    // pos indexes the visible lines; an entry equal to the cached one at that
                    // index is left unchanged.
                    if (pos < _CachedLines.Count)
                    {
                        if (_CachedLines[pos].Equals(ml))
                            continue;
                    }

                    Updated = true;

                    if (pos < _CachedLines.Count)
                        _CachedLines[pos] = ml;
                    else
                        _CachedLines.Add(ml);
                }

                // ++pos turns the last index into a count, and extra cached entries are then
                // dropped. Example: with 30 cached and 25 visible lines, pos ends at 24, so 5
                // entries are removed; when no lines are visible, the cache is cleared.
                if (_CachedLines.Count > ++pos)
                {
                    _CachedLines.RemoveRange(pos, _CachedLines.Count - pos);
                    Updated = true;
                }

                if (Updated || lineCountChanges != null)
                    _translator.OnDocumentLayoutChanged(lineCountChanges, _CachedLines.ToArray());
            }
            catch (Exception ex)
            {
                // A layout or translation failure is logged instead of propagating into the
                // editor's event.
                Diagnostics2.Default2.LogException(ex, "failed to translate editor line layout");
            }
        }
    }
}
