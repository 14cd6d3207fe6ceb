// Stand-in for the video surface of LibVLCSharp.WPF, which is not served here. It is a plain
// ContentControl that holds the overlay and the MediaPlayer; it draws no video itself.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
