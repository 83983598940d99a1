using System.Collections.Generic;
using System.Drawing;

namespace Alachisoft.NCMonitor.Components.Util
{
    /// <summary>
    /// The line colour of each node in the graphs: the next colour of the palette for a node seen
    /// first, the same one for it afterwards, so a node keeps its colour in every graph.
    /// </summary>
    public static class NodeColorPicker
    {
        private static readonly Color[] s_palette = { Color.Blue, Color.Red, Color.Green, Color.DarkOrange, Color.Purple, Color.Teal, Color.Brown, Color.Magenta };
        private static readonly Dictionary<string, Color> s_colors = new Dictionary<string, Color>();

        public static Color GetColor(string node)
        {
            lock (s_colors)
            {
                Color color;
                if (!s_colors.TryGetValue(node, out color))
                    s_colors[node] = color = s_palette[s_colors.Count % s_palette.Length];
                return color;
            }
        }
    }
}
