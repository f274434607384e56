/*
 * Plain record for one feed entry, whose Kind takes one of the three constants, plus internal
 * layout values: a vertical position, heights and two rectangles.
 */
namespace Infinite;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public sealed class FeedItem
{
    public const int Message = 0, System = 1, Welcome = 2;
    public int Kind;
    public string Name = "", Text = "";
    public long Id;
    public string Room = "", Title = "", Avatar = "", Profile = "";
    public DateTime Time;
    public bool Me;

    internal int Y, H;
    internal int TextHeight;
    internal Rectangle Link;
    internal Rectangle Who;
}
