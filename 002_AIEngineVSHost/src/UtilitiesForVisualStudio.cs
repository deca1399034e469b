/*
 * Opens source files in Visual Studio at a selected span, and hosts a Visual Studio property grid
 * inside a COM property page. SetObjects takes browse-object hosts, keeps their service provider
 * and wraps each host's browse object in a deferring CustomTypeDescriptor; Activate creates the
 * grid through IVSMDPropertyBrowser and shows those wrappers. Edits made in the grid are held as
 * pending values on the wrappers' property descriptors and raise ValueChanged, which marks the
 * page dirty; Apply later writes every pending value inside commit scopes. Descriptors come either
 * from an IPropertyProvider's definitions, turned into editor-backed properties, or from
 * reflection over the object's public properties.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Designer.Interfaces;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

#region add-in perspective

internal static class DocumentNavigator
{
    /// <summary>
    /// Opens the file in code view and returns its text view, which may be null. When a span is
    /// given and a view exists, the span is scrolled into view and selected, and a failing HRESULT
    /// from either call throws.
    /// </summary>
    public static IVsTextView OpenDocumentAt(System.IServiceProvider provider, string path, TextSpan? highlight = null)
    {
        IVsWindowFrame frame;
        uint id;
        IVsUIHierarchy hier;
        IVsTextView view;

        IVsUIShellOpenDocument3 uiOpenDoc = (IVsUIShellOpenDocument3)provider.GetService(typeof(SVsUIShellOpenDocument));
        IVsNewDocumentStateContext previousState = null;
        
        if (uiOpenDoc != null)
        {
            var guidLogical = typeof(DocumentNavigator).GUID;
            // The new-document state is switched to provisional only for this open; the finally
            // block restores the previous state even if opening throws, so later opens are
            // unaffected.
            previousState = uiOpenDoc.SetNewDocumentState((uint)__VSNEWDOCUMENTSTATE.NDS_Provisional, ref guidLogical);
        }
        try
        {
            VsShellUtilities.OpenDocument(provider, path, VSConstants.LOGVIEWID_Code, out hier, out id, out frame, out view);
        }
        finally
        {
            if (previousState != null)
                previousState.Restore();
        }

        if (view != null && highlight.HasValue)
        {
            ErrorHandler.ThrowOnFailure(view.EnsureSpanVisible(highlight.Value));
            ErrorHandler.ThrowOnFailure(view.SetSelection(highlight.Value.iStartLine, highlight.Value.iStartIndex, highlight.Value.iEndLine, highlight.Value.iEndIndex));
        }

        return view;
    }
}

#endregion

#region Generic COM object wrappers

/// <summary>
/// COM property page that shows the browse objects passed to SetObjects in a Visual Studio property
/// grid and reports dirty state to its page site. Calls follow the COM page order: SetPageSite,
/// then SetObjects, then Activate, with Apply and Deactivate later.
/// </summary>
[ComVisible(true)]
public class ManagedPropertyPage : IPropertyPage, IVsPropertyPage
{
    public readonly string CategoryName;
    IPropertyPageSite Site;

    readonly string primaryTitle;    
    Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider;

    IVSMDPropertyGrid _propertyGrid;
    Control _window;

    CustomTypeDescriptor[] objects;

    /// <summary>
    /// Keyboard and mouse message ranges; TranslateAccelerator offers only messages inside them to
    /// the grid.
    /// </summary>
    private const int WM_KEYFIRST = 0x0100;
    private const int WM_KEYLAST = 0x0108;
    private const int WM_MOUSEFIRST = 0x0200;
    private const int WM_MOUSELAST = 0x020A;
    private const uint SW_HIDE = 0;

    public ManagedPropertyPage(string primaryTitle, string categoryTitle = null)
    {
        this.primaryTitle = primaryTitle;
        CategoryName = categoryTitle;
    }

    public void SetPageSite(IPropertyPageSite pSite) {
        Site = pSite;
    }

    /// <summary>
    /// Does nothing until SetObjects has supplied a service provider. The grid is created once and
    /// reused until Deactivate disposes it, while each activation re-parents it, sizes it from
    /// pRect[0] and reloads the objects; for example, left 10 and right 560 give a width of 550.
    /// </summary>
    public void Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
    {
        if (serviceProvider == null)
            return;

        if (_propertyGrid == null)
        {
            IVSMDPropertyBrowser propertyBrowser = new Microsoft.VisualStudio.Shell.ServiceProvider(serviceProvider).GetService(typeof(IVSMDPropertyBrowser)) as IVSMDPropertyBrowser;
            _propertyGrid = propertyBrowser.CreatePropertyGrid();
            _window = Control.FromHandle(_propertyGrid.Handle);
            if (_window == null)
                throw new Exception("Failed to get a WinFOrms control from a control handle returned by IVSMDPropertyBrowser");
        }

        var r = pRect[0];
        _window.Parent = Control.FromHandle(hWndParent);
        _window.Size = new Size(r.right - r.left, r.bottom - r.top);
        _window.Location = new Point(r.left, r.top);
        _window.Visible = true;
        _propertyGrid.SetOption(_PROPERTYGRIDOPTION.PGOPT_TOOLBAR, false);
        _propertyGrid.GridSort = _PROPERTYGRIDSORT.PGSORT_CATEGORIZED | _PROPERTYGRIDSORT.PGSORT_ALPHABETICAL;
        // The grid's native handle is also parented with the Win32 call, not only through the
        // WinForms Parent property.
        SetParent(_propertyGrid.Handle, hWndParent);
        RefreshSelection();
    }

    /// <summary>
    /// Returns early until both objects and grid exist, so SetObjects may call it before Activate
    /// and Activate calls it again. Each wrapper gets NotifyBeforeLoad before the grid reads it,
    /// and the finally block releases every IUnknown reference taken here and frees the buffer,
    /// even if the grid throws.
    /// </summary>
    protected void RefreshSelection()
    {
        if (objects == null || _propertyGrid == null)
            return;

        var handles = objects.Select(o => Marshal.GetIUnknownForObject(o)).ToArray();
        var ppUnk = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(IntPtr)) * handles.Length);
        try
        {
            foreach (var o in objects)
                o.NotifyBeforeLoad();
            _propertyGrid.SetSelectedObjects(handles.Length, handles);
            _propertyGrid.Refresh();
        }
        finally
        {
            if (ppUnk != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(ppUnk);
            }

            foreach (var h in handles)
                Marshal.Release(h);
        }
    }

    /// <summary>
    /// Disposing the grid and dropping the window means the next Activate builds a new grid.
    /// </summary>
    public void Deactivate() {
        if(_propertyGrid != null)
        {
            _propertyGrid.Dispose();
            _propertyGrid = null;
            _window = null;
        }
    }

    public void GetPageInfo(PROPPAGEINFO[] pPageInfo) {
        // Reports the page title and a fixed preferred size of 550 by 300.
        pPageInfo[0] = new PROPPAGEINFO()
        {
            pszTitle = primaryTitle,
            SIZE = new SIZE { cx = 550, cy = 300 }
        };
    }

    /// <summary>
    /// The service provider comes from the first IBrowseObjectHost; a non-null array holding no
    /// host throws, and a null array clears the objects. Each host is asked for its browse object
    /// for this page's runtime type, null results are skipped, and wrappers are built with deferred
    /// evaluation so edits wait for Apply.
    /// </summary>
    public void SetObjects(uint cObjects, object[] ppunk)
    {
        serviceProvider = ppunk?.OfType<IBrowseObjectHost>().FirstOrDefault()?.ServiceProvider;
        if (serviceProvider == null && ppunk != null)
            throw new Exception("Object editable with ManagedPropertyPage should implement IManagedBrowseObjectHost");
        if (ppunk == null)
            objects = null;
        else
        {
            Type declaringType = GetType();
            objects = ppunk.OfType<IBrowseObjectHost>()
                .Select(o => o.GetCurrentOrStaticBrowseObject(declaringType))
                .Where(o => o != null)
                .Select(o => new CustomTypeDescriptor(new ObjectHolder { Instance = o }, true, OnUnderlyingReplaced)).ToArray();
        }

        // A new selection starts clean, and the grid is reloaded if it already exists.
        IsDirty = false;
        RefreshSelection();
    }

    /// <summary>
    /// Raised for each grid edit through the wrapper's ValueChanged event.
    /// </summary>
    void OnUnderlyingReplaced(object sender, CustomTypeDescriptor.ValueChangedEventArgs args)
    {
        IsDirty = true;
    }

    bool _isDirty;
    /// <summary>
    /// The site is told only when the flag actually changes: PROPPAGESTATUS_DIRTY when set, 0 when
    /// cleared.
    /// </summary>
    bool IsDirty
    {
        get { return _isDirty; }
        set
        {
            if (_isDirty == value)
                return;
            _isDirty = value;
            Site?.OnStatusChange((uint)(_isDirty ? PROPPAGESTATUS.PROPPAGESTATUS_DIRTY : 0));
        }
    }


    [DllImport("User32", ExactSpelling = true, CharSet = CharSet.Auto)]
    public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndParent);

    /// <summary>
    /// Any command other than SW_HIDE makes the window visible.
    /// </summary>
    public void Show(uint nCmdShow) { if (_window != null) _window.Visible = nCmdShow != SW_HIDE; }

    public void Move(RECT[] pRect)
    {
        RECT r = pRect[0];
        if (_window != null)
        {
            _window.Size = new Size(r.right - r.left, r.bottom - r.top);
            _window.Location = new Point(r.left, r.top);
        }
    }
    public int IsPageDirty()
    {
        return IsDirty ? VSConstants.S_OK : VSConstants.S_FALSE;
    }

    /// <summary>
    /// Opens a commit scope on every wrapper first, commits all pending values, and disposes the
    /// scopes together afterwards. The page is marked clean after the commit, including when there
    /// are no objects.
    /// </summary>
    public int Apply()
    {
        if (objects != null)
        {
            using (new DisposableGroup(objects.Select(t => t.BeginCommitScope())))
            {
                foreach (var obj in objects)
                    obj.CommitPending();
            }
        }
        IsDirty = false;
        return VSConstants.S_OK;
    }

    public void Help(string pszHelpDir)
    {
        Marshal.ThrowExceptionForHR(VSConstants.E_NOTIMPL);
    }
    [DllImport("user32.dll", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    public static extern bool IsDialogMessageA(IntPtr hWnd, ref MSG m);


    /// <summary>
    /// Messages outside the keyboard and mouse ranges go back to the caller with S_FALSE; the rest
    /// are passed to IsDialogMessageA on the grid window, and S_OK means the grid handled the
    /// message.
    /// </summary>
    public int TranslateAccelerator(MSG[] pMsg)
    {
        if (pMsg == null)
        {
            throw new ArgumentNullException("arrMsg");
        }
        MSG msg = pMsg[0];
        if ((msg.message < WM_KEYFIRST || msg.message > WM_KEYLAST) && (msg.message < WM_MOUSEFIRST || msg.message > WM_MOUSELAST))
        {
            return VSConstants.S_FALSE;
        }
        if (!IsDialogMessageA(_window.Handle, ref msg))
        {
            return VSConstants.S_FALSE;
        }
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Only category 0 has a name; S_FALSE is returned whenever the name is null, including when no
    /// category title was given.
    /// </summary>
    public int CategoryTitle(uint iCatID, out string pbstrCatName)
    {
        if (iCatID == 0)
        {
            pbstrCatName = CategoryName;
        }
        else
        {
            pbstrCatName = null;
        }
        return (pbstrCatName == null) ? VSConstants.S_FALSE : VSConstants.S_OK;
    }
}

[ComVisible(true)]
public partial class CustomTypeDescriptor : ICustomTypeDescriptor
{
    /// <summary>
    /// Instance built by the data type's public parameterless constructor, or null when there is
    /// none; reflected descriptors receive it along with the data.
    /// </summary>
    object _defaultInstance;
    readonly object data;
    protected readonly ObjectHolder holder;
    readonly bool _deferEvaluation;

    public event EventHandler<ValueChangedEventArgs> ValueChanged;
    AttributeCollection attributes = AttributeCollection.Empty;

    public class ValueChangedEventArgs : EventArgs { }

    /// <summary>
    /// The holder's Instance must be non-null, since its type is read here.
    /// </summary>
    public CustomTypeDescriptor(ObjectHolder holder)
    {
        this.holder = holder;
        data = holder.Instance;
        _defaultInstance = data.GetType().GetConstructor(new Type[0])?.Invoke(new object[0]);
    }

    /// <summary>
    /// deferEvaluation decides whether property edits are stored as pending values or written at
    /// once; handler, when given, is subscribed to ValueChanged.
    /// </summary>
    public CustomTypeDescriptor(ObjectHolder holder, bool deferEvaluation, EventHandler<ValueChangedEventArgs> handler)
        :this(holder)
    {
        _deferEvaluation = deferEvaluation;
        if (handler != null)
            ValueChanged += handler;
    }

    public void NotifyBeforeLoad()
    {
        (data as IPreLoadable)?.BeforeLoad();
    }

    /// <summary>
    /// Fires for every SetValue, whether the value was written or only held pending.
    /// </summary>
    void OnPropertyValueChanged(PropertyDescriptorBase sender, object component, object value)
    {
        ValueChanged?.Invoke(this, new ValueChangedEventArgs());
    }

    /// <summary>
    /// Attributes, converter, editor and events are fixed empty or null; class and component names
    /// come from the holder.
    /// </summary>
    public AttributeCollection GetAttributes() { return attributes; }
    public string GetClassName() { return holder.Id; }
    public string GetComponentName() { return holder.Name; }
    public TypeConverter GetConverter() { return null; }
    public EventDescriptor GetDefaultEvent() { return null; }
    public PropertyDescriptor GetDefaultProperty() { return null; }
    public object GetEditor(Type editorBaseType) { return null; }
    public EventDescriptorCollection GetEvents() { return EventDescriptorCollection.Empty; }
    public EventDescriptorCollection GetEvents(Attribute[] attributes) { return EventDescriptorCollection.Empty; }


    PropertyDescriptorBase[] _props;
    /// <summary>
    /// Descriptors are built once and cached, so every later call, and CommitPending, works on the
    /// same instances that hold pending values. Definitions from an IPropertyProvider become
    /// editor-backed properties; other objects are reflected over their public properties. Null
    /// descriptors are dropped in both cases.
    /// </summary>
    public PropertyDescriptorCollection GetProperties()
    {
        if (_props == null)
        {
            if(data is IPropertyProvider)
            {
                var provider = (IPropertyProvider)data;
                _props = provider.GetProperties().EnsureNotNull().Select(m => BindingPropertyBase.Create(this, m, provider)).WhereNotNullArray();
            }
            else
                _props = data.GetType().GetProperties().Select(p => ReflectedPropertyDescriptor.CreateDescriptor(this, p, data, _defaultInstance)).WhereNotNullArray();
        }

        return new PropertyDescriptorCollection(_props);
    }

    public PropertyDescriptorCollection GetProperties(Attribute[] attributes) { return GetProperties(); }
    public object GetPropertyOwner(PropertyDescriptor pd) { return this; }

    /// <summary>
    /// Null when the data is not an ICommitScopeHost.
    /// </summary>
    public IDisposable BeginCommitScope()
    {
        return (data as ICommitScopeHost)?.CreateCommitScope();
    }

    /// <summary>
    /// If properties were never requested, no descriptor exists that could hold a pending value, so
    /// there is nothing to commit.
    /// </summary>
    public void CommitPending()
    {
        if (_props != null)
            foreach (var p in _props)
                p.CommitPendingValue();
    }

    /// <summary>
    /// Type converter that shows an editor's suggestions as the grid's drop-down values and lets
    /// typed strings pass through to ValueProperty.
    /// </summary>
    class StandardValuesConverter : TypeConverter
    {
        readonly ValueEditor _editor;

        public StandardValuesConverter(ValueEditor editor)
        {
            _editor = editor;
        }

        public override object CreateInstance(ITypeDescriptorContext context, System.Collections.IDictionary propertyValues)
        {
            return base.CreateInstance(context, propertyValues);
        }

        Dictionary<string, SuggestedItem> _suggestedValueMap;

        public SuggestedItem FindItem(string value)
        {
            return _suggestedValueMap?.GetOrDefault(value);
        }

        /// <summary>
        /// Rebuilds the map from display text to SuggestedItem each time values are listed; an item
        /// with the same text as an earlier one replaces it, and plain values such as ChoiceItem
        /// entries are listed but not mapped. FindItem returns null before the first call or when
        /// no SuggestedItem was offered.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            if (_editor.SuggestedValues == null)
                return base.GetStandardValues(context);
            _suggestedValueMap = null;
            var suggestedValues = _editor.SuggestedValues;
            foreach (var value in suggestedValues.OfType<SuggestedItem>())
            {
                if (_suggestedValueMap == null)
                    _suggestedValueMap = new Dictionary<string, SuggestedItem>();
                _suggestedValueMap[value.ToString()] = value;
            }

            return new StandardValuesCollection(suggestedValues);
        }

        /// <summary>
        /// The drop-down is exclusive only when the editor refuses custom values.
        /// </summary>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return !_editor.SupportsCustomValues;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return _editor.SuggestedValues != null;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
                return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Input is returned unchanged, so typed strings reach ValueProperty.SetValue, where they
        /// are matched against suggestions.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            return value;
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // A null value is shown as an empty string.
            if (destinationType == typeof(string))
                return value?.ToString() ?? "";
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool IsValid(ITypeDescriptorContext context, object value)
        {
            return base.IsValid(context, value);
        }
    }

    /// <summary>
    /// Base descriptor that holds an edit as a pending value when its owner defers evaluation, and
    /// reads the pending value back until it is committed.
    /// </summary>
    abstract class PropertyDescriptorBase : PropertyDescriptor
    {
        protected readonly CustomTypeDescriptor owner;
        protected readonly object component;
        object _pendingValue;

        bool _isPending;
        protected abstract object GetRawValue();
        protected abstract void SetRawValue(object value);

        public abstract override bool IsReadOnly { get; }
        public abstract override Type PropertyType { get; }

        protected abstract bool IsDefaultRaw(object value);

        protected PropertyDescriptorBase(CustomTypeDescriptor owner, object component, string name, Attribute[] attrs)
            : base(name, attrs)
        {
            this.owner = owner;
            this.component = component;
        }

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override Type ComponentType
        {
            get
            {
                return component.GetType();
            }
        }

        public override object GetValue(object component)
        {
            // A failing read is reported and shown as null rather than passed on to the grid.
            try
            {
                if (_isPending)
                    return _pendingValue;
                return GetRawValue();
            }
            catch (Exception ex)
            {
                Diagnostics2.Default2.HandleError(ex, "failed to query value for the '" + Name + "' property");
                return null;
            }
        }

        protected virtual bool RequiresExplicitCommit
        {
            get { return false; }
        }

        public override void SetValue(object component, object value)
        {
            // With a deferring owner the value is only held, because RequiresExplicitCommit is
            // false both here and in ValueProperty; when true, the value is written at once.
            // ValueChanged fires in both cases, which marks the page dirty.
            if (owner._deferEvaluation && !RequiresExplicitCommit)
            {
                _isPending = true;
                _pendingValue = value;
            }
            else
            {
                SetRawValue(value);          
            }
            owner.OnPropertyValueChanged(this, component, value);
        }

        /// <summary>
        /// The flag is cleared only after the write succeeds, so a failing write leaves the value
        /// pending.
        /// </summary>
        public void CommitPendingValue()
        {
            if (_isPending)
            {
                SetRawValue(_pendingValue);
                _isPending = false;
            }
        }

        public override void ResetValue(object component)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Compares through GetValue, so a pending value counts; the grid uses this to decide
        /// whether a value differs from its default.
        /// </summary>
        public override bool ShouldSerializeValue(object component)
        {
            var value = GetValue(component);
            return !IsDefaultRaw(value);
        }
    }

    class ValueProperty : PropertyDescriptorBase
    {
        readonly StandardValuesConverter _customConverter;
        readonly ValueEditor _editor;

        public ValueProperty(CustomTypeDescriptor owner, ValueEditor editor, object component, string name, Attribute[] attrs)
            : base(owner, component, name, attrs)
        {
            _editor = editor;
            _customConverter = new StandardValuesConverter(_editor);
        }

        public override TypeConverter Converter
        {
            get
            {
                return _customConverter;
            }
        }

        /// <summary>
        /// Editor-backed values are held until Apply on a deferring page, like reflected ones.
        /// </summary>
        protected override bool RequiresExplicitCommit
        {
            get { return false; }
        }
        protected override object GetRawValue()
        {
            return _editor.Value;
        }

        /// <summary>
        /// A SuggestedItem, or a string matching one by its text, is resolved against the current
        /// value's string before being stored. For example, choosing "&lt;Edit...&gt;" on the list
        /// "a;b" calls EditValue("a;b"), and the string it returns becomes the new value.
        /// </summary>
        public override void SetValue(object component, object value)
        {
            if (value != null)
            {
                var suggestion = value as SuggestedItem ?? _customConverter.FindItem(value.ToString());
                if (suggestion != null)
                    value = suggestion.Resolve(GetValue(component)?.ToString());
            }
            base.SetValue(component, value);
        }

        /// <summary>
        /// A string equal to a suggestion's text is replaced by that suggestion object, so
        /// ChoiceValueEditor receives the ChoiceItem and writes its Value; other strings and
        /// objects go to the editor unchanged.
        /// </summary>
        protected override void SetRawValue(object value)
        {
            if (value is string s)
            {
                object newValue = _editor.SuggestedValues?.FirstOrDefault(v => v.ToString() == s);
                _editor.Value = newValue ?? value;
            }
            else
                _editor.Value = value;
        }

        protected override bool IsDefaultRaw(object value)
        {
            return _editor.IsDefaultValue(value);
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            get { return _editor.GetType(); }
        }
    }

    abstract class BindingPropertyBase : PropertyDescriptorBase
    {
        private readonly ValueBinding _binding;

        public BindingPropertyBase(CustomTypeDescriptor owner, object component, string name, Attribute[] attribute,
                                      ValueBinding binding) : base(owner, component, name, attribute)
        {
            _binding = binding;
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            get { return typeof(string); }
        }

        /// <summary>
        /// Turns one definition into an editor-backed property whose component is the provider. A
        /// separator of 0 is set to ';' on the definition itself, so the editor built here uses it.
        /// An unsupported binding, or an exception while creating the editor, which is reported,
        /// yields null, and GetProperties drops it.
        /// </summary>
        internal static PropertyDescriptorBase Create(CustomTypeDescriptor owner, PropertyDefinition definition, IPropertyProvider provider)
        {
            string displayName = definition.Name ?? "Unknown Property";

            var attrs = new List<Attribute>
                            {
                                new DisplayNameAttribute(displayName),
                                new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible),
                            };

            if (definition.Description != null)
                attrs.Add(new DescriptionAttribute(definition.Description));

            // The internal property name is derived from the display name, which falls back to
            // "Unknown Property" when the definition has no name.
            string name = NameHelper.ReplaceCharacters(displayName, NameHelper.NameOptions.All);

            if (definition.Separator == 0)
                definition.Separator = ';';

            try
            {
                var editor = PropertyEditorFactory.CreateEditor(definition);

                if (editor != null)
                    return new ValueProperty(owner, editor, provider, name, attrs.ToArray());
            }
            catch (Exception ex)
            {
                Diagnostics2.Default2.HandleError(ex, "failed to instantiate the '" + displayName + "' property");
            }

            return null;
        }
    }
}
#endregion
