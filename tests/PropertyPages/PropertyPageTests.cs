/*
 * Tests ManagedPropertyPage and CustomTypeDescriptor, which present a settings object to the IDE's
 * property grid. SetObjects receives an IBrowseObjectHost, asks it for the browse object and wraps
 * that object in a CustomTypeDescriptor. Edits made through the page's descriptors stay pending
 * until Apply, which writes them inside the object's commit scope. Reflected properties take their
 * display name and category from attributes and treat their starting value as the default. Pages
 * built from PropertyDefinition bindings get descriptors named after the definitions, and a
 * pending choice reaches the binding only on CommitPending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Ide;
using Microsoft.VisualStudio.OLE.Interop;
using Xunit;

namespace Tests.PropertyPages
{
    public class PropertyPageTests
    {
        /// <summary>
        /// The Description texts become the converter's display strings, and Legacy, marked
        /// Browsable(false), is left out of the standard values.
        /// </summary>
        public enum Optimization
        {
            [Description("No optimization")] None,
            [Description("Optimize for speed")] Speed,
            [Browsable(false)] Legacy,
        }

        /// <summary>A project configuration's settings, as the project hands them to its pages.</summary>
        public class BuildSettings : ICommitScopeHost
        {
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// The setter logs every write, so the tests can see exactly when and inside which
            /// scope the page writes Jobs.
            /// </summary>
            int _jobs = 4;

            /// <summary>
            /// The initial value acts as the default: at this value ShouldSerializeValue is false,
            /// and ResetValue restores it.
            /// </summary>
            [DisplayName("Toolchain prefix"), Category("Build")]
            public string Prefix { get; set; } = "arm-none-eabi-";

            [DisplayName("Parallel jobs"), Category("Build")]
            public int Jobs
            {
                get => _jobs;
                set { _jobs = value; Log.Add("Jobs=" + value); }
            }

            public Optimization Optimization { get; set; }

            /// <summary>
            /// No descriptor is produced for Ratio; the first test checks that props["Ratio"] is
            /// null.
            /// </summary>
            public double Ratio { get; set; }

            /// <summary>
            /// Logging "open" and "close" lets the test check that Apply's write falls between
            /// them.
            /// </summary>
            public IDisposable CreateCommitScope()
            {
                Log.Add("open");
                return new Scope { Log = Log };
            }

            class Scope : IDisposable
            {
                public List<string> Log;
                public void Dispose() => Log.Add("close");
            }
        }

        /// <summary>The project's side of a page: it hands the page its browse object.</summary>
        class BrowseObjectHost : IBrowseObjectHost
        {
            public object BrowseObject;
            public Type AskedFor;

            public Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider { get; } = new EmptyOleServiceProvider();

            /// <summary>
            /// Records the type it was asked for; the test expects the page to pass
            /// typeof(ManagedPropertyPage).
            /// </summary>
            public object GetCurrentOrStaticBrowseObject(Type declaringType)
            {
                AskedFor = declaringType;
                return BrowseObject;
            }
        }

        [Fact]
        public void ThePageShowsTheSettingsHoldsAnEditUntilApplyAndThenWritesIt()
        {
            var settings = new BuildSettings();
            var site = new PropertyPageSite();
            var page = new ManagedPropertyPage("Build");
            page.SetPageSite(site);
            var host = new BrowseObjectHost { BrowseObject = settings };
            page.SetObjects(1, new object[] { host });
            Assert.Equal(typeof(ManagedPropertyPage), host.AskedFor);

            // What the page hands to the IDE's grid (Activate needs that grid and user32, neither of which is here).
            var shown = (CustomTypeDescriptor[])typeof(ManagedPropertyPage).GetField("objects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            // These descriptors come from the page's private objects field, which is what the grid
            // would receive.
            var props = shown.Single().GetProperties();
            var prefix = props["Prefix"];
            var jobs = props["Jobs"];
            Assert.Equal("Toolchain prefix", prefix.DisplayName);
            Assert.Equal("Build", prefix.Category);
            Assert.Equal("arm-none-eabi-", prefix.GetValue(settings));
            Assert.Equal(4, jobs.GetValue(settings));
            Assert.Null(props["Ratio"]);
            // IsPageDirty follows the COM convention: 1 (S_FALSE) means clean, 0 (S_OK) means
            // dirty.
            Assert.Equal(1, page.IsPageDirty());

            // The edit is held in the page: the site sees one DIRTY change and the descriptor
            // reads 8, while settings.Jobs stays 4.
            jobs.SetValue(settings, 8);
            Assert.Equal(0, page.IsPageDirty());
            Assert.Equal(new[] { (uint)PROPPAGESTATUS.PROPPAGESTATUS_DIRTY }, site.StatusChanges);
            Assert.Equal(4, settings.Jobs);
            Assert.Equal(8, jobs.GetValue(settings));

            // Apply writes the held edit inside one commit scope, giving the log open, Jobs=8,
            // close, and leaves the page clean.
            Assert.Equal(0, page.Apply());
            Assert.Equal(8, settings.Jobs);
            Assert.Equal(new[] { "open", "Jobs=8", "close" }, settings.Log);
            Assert.Equal(1, page.IsPageDirty());
        }

        [Fact]
        public void ThePageRefusesObjectsThatAreNoBrowseObjectHosts()
        {
            var page = new ManagedPropertyPage("Build");
            // A bare settings object is not an IBrowseObjectHost, so SetObjects throws.
            Assert.Throws<Exception>(() => page.SetObjects(1, new object[] { new BuildSettings() }));
        }

        [Fact]
        public void APropertyAtItsDefaultReadsAsDefaultAndResetsToIt()
        {
            var settings = new BuildSettings();
            // With this one-argument constructor SetValue writes at once (Prefix changes right
            // away), unlike the pending form used with CommitPending further down.
            var props = new CustomTypeDescriptor(new ObjectHolder { Instance = settings }).GetProperties();
            var prefix = props["Prefix"];
            Assert.False(prefix.ShouldSerializeValue(settings));

            prefix.SetValue(settings, "riscv64-unknown-elf-");
            Assert.Equal("riscv64-unknown-elf-", settings.Prefix);
            Assert.True(prefix.ShouldSerializeValue(settings));

            Assert.True(prefix.CanResetValue(settings));
            prefix.ResetValue(settings);
            Assert.Equal("arm-none-eabi-", settings.Prefix);
            Assert.False(prefix.ShouldSerializeValue(settings));

            var optimization = props["Optimization"];
            // Legacy is missing because Browsable(false) hides it.
            Assert.Equal(new object[] { Optimization.None, Optimization.Speed }, optimization.Converter.GetStandardValues().Cast<object>());
            Assert.Equal("Optimize for speed", optimization.Converter.ConvertToString(Optimization.Speed));
        }

        /// <summary>A page whose properties are described by definitions rather than reflected.</summary>
        class ToolchainPage : IPropertyProvider
        {
            public readonly OptimizationChoice Choice = new OptimizationChoice();

            /// <summary>
            /// The definition name contains a space, which the descriptor's Name replaces with an
            /// underscore.
            /// </summary>
            public IEnumerable<PropertyDefinition> GetProperties() => new[] { new PropertyDefinition { Name = "Optimization level", Binding = Choice } };
        }

        class OptimizationChoice : ChoiceSource
        {
            public string Current = "-O0";

            public IEnumerable<ChoiceItem> GetEntries() => new[]
            {
                new ChoiceItem { Value = "-O0", Text = "None" },
                new ChoiceItem { Value = "-O2", Text = "Speed" },
                new ChoiceItem { Value = "-Os", Text = "Size" },
            };

            public string GetCurrentValue() => Current;
            public void SetCurrentValue(string value) => Current = value;
            public bool SupportsCustomValues() => false;
            /// <summary>
            /// The default is "-O0", the same as Current's starting value, so the property starts
            /// out not serialized.
            /// </summary>
            public ChoiceItem GetDefaultValue() => new ChoiceItem { Value = "-O0" };
        }

        [Fact]
        public void TheChoiceEditorListsThePropertysChoicesAndStoresTheChosenValue()
        {
            var page = new ToolchainPage();
            var descriptor = new CustomTypeDescriptor(new ObjectHolder { Instance = page }, true, null);
            var prop = descriptor.GetProperties().Cast<PropertyDescriptor>().Single();
            Assert.Equal("Optimization_level", prop.Name);
            Assert.Equal("Optimization level", prop.DisplayName);
            // The standard values show each entry's Text, not its Value, and here, where
            // SupportsCustomValues returns false, the list is exclusive.
            Assert.Equal(new[] { "None", "Speed", "Size" }, prop.Converter.GetStandardValues().Cast<object>().Select(o => o.ToString()));
            Assert.True(prop.Converter.GetStandardValuesExclusive());
            Assert.Equal("None", prop.Converter.ConvertToString(prop.GetValue(page)));
            Assert.False(prop.ShouldSerializeValue(page));

            // The display text "Speed" is held as pending, so Current stays "-O0" until
            // CommitPending maps it to the Value "-O2".
            prop.SetValue(page, "Speed");
            Assert.Equal("-O0", page.Choice.Current);
            descriptor.CommitPending();
            Assert.Equal("-O2", page.Choice.Current);
            Assert.True(prop.ShouldSerializeValue(page));
        }
    }
}
