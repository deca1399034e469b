/*
 * Hands out one Interface instance per text buffer whose content type is "C/C++ (VisualGDB)". The
 * subclass builds it through CreateInstance, and it is cached in the buffer's property bag under
 * the key given to the constructor. GetOrCreate checks the content type first, then the cache.
 * Only after that does it look for a CodeWindowSource already stored in the buffer properties
 * under typeof(CodeWindowSource), without which nothing is created. Every failure path, including
 * a caught exception, logs a message and returns null.
 */
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;

internal abstract class PerBufferFactory<Interface> where Interface : class
{
    [Import]
    internal IVsEditorAdaptersFactoryService EditorAdaptersService;

    private object propertyKey;

    /// <summary>
    /// A null propertyKey turns caching off, so GetOrCreate builds a new instance on every call for
    /// an eligible buffer.
    /// </summary>
    protected PerBufferFactory(object propertyKey)
    {
        this.propertyKey = propertyKey;
    }

    public Interface GetOrCreate(ITextView textView)
    {
        try
        {
            ITextBuffer textBuffer = textView.TextBuffer;
            if (textBuffer.ContentType.TypeName != "C/C++ (VisualGDB)")
            {
                Diagnostics2.t1.m($"Not a CppEngine source. Skipping {typeof(Interface)} creation");
                return default(Interface);
            }
            if (propertyKey != null && textBuffer.Properties.ContainsProperty(propertyKey))
            {
                Diagnostics2.t1.m($"Returning an existing {typeof(Interface)} for {textBuffer}...");
                return (Interface)textBuffer.Properties.GetProperty(propertyKey);
            }
            if (textBuffer.Properties.ContainsProperty(typeof(CodeWindowSource)))
            {
                CodeWindowSource source = textBuffer.Properties.GetProperty<CodeWindowSource>(typeof(CodeWindowSource));
                if (source != null)
                {
                    Diagnostics2.t1.m($"Creating {typeof(Interface)} for {textBuffer}...");
                    // A null result is turned into an exception, so the catch below logs it and
                    // nothing is stored in the buffer properties.
                    Interface instance = CreateInstance(textView, textBuffer, source);
                    if (instance == null)
                    {
                        throw new Exception("CreateInstance() returned null");
                    }
                    if (propertyKey != null)
                    {
                        textBuffer.Properties[propertyKey] = instance;
                    }
                    return instance;
                }
                Diagnostics2.t1.m($"No source associated with {textBuffer}. Cannot create a {typeof(Interface)}.");
            }
        }
        catch (Exception ex)
        {
            Diagnostics2.t1.c(ex, $"Failed to create a {typeof(Interface)}");
        }
        // Reached when the buffer has no CodeWindowSource property, when the stored source is
        // null, or after an exception was caught.
        return default(Interface);
    }

    protected abstract Interface CreateInstance(ITextView textView, ITextBuffer buffer, CodeWindowSource source);
}
