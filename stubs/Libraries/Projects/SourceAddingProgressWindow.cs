// Plain stand-in for the GUI library's progress window of file imports (VisualGDB.WPF.SourceAddingProgressWindow): no display here, it holds what the window would show.
using System;
using System.ComponentModel;

namespace VisualGDB.WPF
{
    public partial class SourceAddingProgressWindow
    {
        /// <summary>The <see cref="ProgressContext"/> shown.</summary>
        public object DataContext { get; set; }

        /// <summary>Raised once the window is drawn.</summary>
        public event EventHandler ContentRendered;

        public void Close()
        {
        }

        /// <summary>What the window shows: steps done of all steps, and the file being added.</summary>
        public partial class ProgressContext : INotifyPropertyChanged
        {
            private int m_Progress;
            private int m_Maximum;
            private string m_CurrentFileName;

            public event PropertyChangedEventHandler PropertyChanged;

            public int Progress { get => m_Progress; set => Set(ref m_Progress, value, nameof(Progress)); }

            public int Maximum { get => m_Maximum; set => Set(ref m_Maximum, value, nameof(Maximum)); }

            public string CurrentFileName { get => m_CurrentFileName; set => Set(ref m_CurrentFileName, value, nameof(CurrentFileName)); }

            private void Set<T>(ref T field, T value, string name)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
