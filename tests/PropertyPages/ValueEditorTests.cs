/*
 * Tests the editors that CustomTypeDescriptor builds for three kinds of PropertyDefinition
 * binding: ListSource, CommandSource and ChoiceSource. PropertiesOf builds the descriptors for a
 * Page. Each test reads and writes through them, then checks the bound objects' fields directly. A
 * list appears as semicolon-joined text with a single edit entry. A command binding offers its
 * command text as the only standard value, and choosing that entry stores whatever Resolve returns
 * for the current value.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Tests.PropertyPages
{
    public class ValueEditorTests
    {
        class Defines : ListSource
        {
            public string[] Items = { "DEBUG", "ARM" };
            public string[] GetStrings() => Items;
            public void SetStrings(string[] values) => Items = values;
            /// <summary>
            /// ShouldSerializeValue compares the items against these defaults, so the list counts
            /// as default exactly when it equals them.
            /// </summary>
            public string[] Defaults = { "DEBUG" };
            public string[] GetDefaultStrings() => Defaults;
        }

        class LinkerScript : CommandSource
        {
            public string Current = "";
            public string GetCurrentValue() => Current;
            public void SetCurrentValue(string value) => Current = value;
            public string GetDefaultText() => "";
            public string GetCommandText() => "Browse...";
            /// <summary>
            /// An empty current value resolves to "/ld/default.ld"; any other value just gets
            /// "/ld/" put in front.
            /// </summary>
            public string Resolve(string current) => "/ld/" + (current == "" ? "default.ld" : current);
        }

        /// <summary>A choice whose entries are not known yet.</summary>
        class Board : ChoiceSource
        {
            /// <summary>
            /// Entries are null here; the last test shows this gives an empty standard-values list
            /// and no error.
            /// </summary>
            public IEnumerable<ChoiceItem> GetEntries() => null;
            public string GetCurrentValue() => "";
            public void SetCurrentValue(string value) { }
            public bool SupportsCustomValues() => true;
            public ChoiceItem GetDefaultValue() => new ChoiceItem();
        }

        class Page : IPropertyProvider
        {
            public readonly Defines Defines = new Defines();
            public readonly LinkerScript Script = new LinkerScript();

            public IEnumerable<PropertyDefinition> GetProperties() => new[]
            {
                new PropertyDefinition { Name = "Defines", Binding = Defines },
                new PropertyDefinition { Name = "Linker script", Binding = Script },
                new PropertyDefinition { Name = "Board", Binding = new Board() },
            };
        }

        /// <summary>
        /// The one-argument constructor writes at once, so the tests can read the bound fields
        /// right after SetValue.
        /// </summary>
        static PropertyDescriptorCollection PropertiesOf(Page page) => new CustomTypeDescriptor(new ObjectHolder { Instance = page }).GetProperties();

        [Fact]
        public void TheListEditorJoinsTheItemsAndSplitsTypedTextDroppingEmptyItems()
        {
            var page = new Page();
            var defines = PropertiesOf(page)["Defines"];
            Assert.Equal("DEBUG;ARM", defines.GetValue(page));
            Assert.Equal(new[] { "<Edit...>" }, defines.Converter.GetStandardValues().Cast<object>().Select(o => o.ToString()));
            Assert.True(defines.ShouldSerializeValue(page));

            // Splitting "DEBUG;;STM32" on semicolons yields an empty middle item, which is
            // dropped, leaving DEBUG and STM32.
            defines.SetValue(page, "DEBUG;;STM32");
            Assert.Equal(new[] { "DEBUG", "STM32" }, page.Defines.Items);
            defines.SetValue(page, "DEBUG");
            Assert.False(defines.ShouldSerializeValue(page));

            // An empty list is the default when the default holds no items.
            page.Defines.Defaults = new string[0];
            defines.SetValue(page, "");
            Assert.False(defines.ShouldSerializeValue(page));
        }

        [Fact]
        public void TheCommandEditorOffersItsCommandAndStoresWhatTheCommandResolves()
        {
            var page = new Page();
            // The definition name "Linker script" is looked up with its space turned into an
            // underscore.
            var script = PropertiesOf(page)["Linker_script"];
            Assert.False(script.ShouldSerializeValue(page));
            var browse = script.Converter.GetStandardValues().Cast<object>().Single();
            Assert.Equal("Browse...", browse.ToString());

            // Choosing the command resolves the current value: "" becomes "/ld/default.ld".
            script.SetValue(page, browse);
            Assert.Equal("/ld/default.ld", page.Script.Current);
            // Typing the command text has the same effect: the current "/ld/default.ld" resolves
            // to "/ld//ld/default.ld".
            script.SetValue(page, "Browse...");
            Assert.Equal("/ld//ld/default.ld", page.Script.Current);
            Assert.True(script.ShouldSerializeValue(page));

            Assert.Empty(PropertiesOf(page)["Board"].Converter.GetStandardValues());
        }
    }
}
