using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Shapes;
using NHotkey;
using NHotkey.Wpf;

namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        // Sidebar note index for the Document tab: one entry per pill and per
        // note title, ordered by where it sits in the document. The small dots
        // along the strip mark where every entry lives.
        private sealed class IndexEntry
        {
            /// <summary>
            /// Null for pill entries; Pill is the one set instead, as IsTitle tells apart.
            /// </summary>
            public Paragraph? Para;           // title entries
            public BlockUIContainer? Pill;    // pill entries
            public required string Text;
            public required bool IsTitle;
            public required double DocY;      // document vertical position
            public required Ellipse Dot;      // its mark on the sidebar strip
            /// <summary>
            /// Set apart from DocY so dots can be placed on the strip independently of document
            /// position.
            /// </summary>
            public double LaneY;              // dot position on the strip
        }
    }
}
