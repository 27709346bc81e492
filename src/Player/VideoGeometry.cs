using System;
using Avalonia;

namespace NorviLia.Player
{
    // Shared by every surface: the aspect presets (Default / 16:9 / ...) and the
    // visible picture height.
    public static class VideoGeometry
    {
        // Visible rows for common macroblock-padded coded heights (e.g. 1920x1080
        // coded as 1088 rows); anything else passes through unchanged.
        public static uint VisibleHeight(uint w, uint h) => (w, h) switch
        {
            (1280, 736) => 720,
            (1920, 1088) => 1080,
            (3840, 2176) => 2160,
            (720, 592) => 576,  // MPEG-2 576i coded as 37 MBs
            (704, 592) => 576,
            _ => h,
        };

        // Destination rect for the given surface size and preset. "Fill" covers the
        // surface and crops; everything else fits a fixed ratio (Default: the source's).
        public static Rect DestRect(Size surface, Size source, string aspectMode)
        {
            double sw = surface.Width, sh = surface.Height;
            // With no usable size there is nothing to fit, so the whole surface is returned.
            if (sw <= 0 || sh <= 0 || source.Width <= 0 || source.Height <= 0)
                return new Rect(0, 0, sw, sh);

            // "Fill" ignores target below; it is listed only so the switch covers it.
            double target = aspectMode switch
            {
                "16:9" => 16.0 / 9.0,
                "16:10" => 16.0 / 10.0,
                "4:3" => 4.0 / 3.0,
                "3:2" => 3.0 / 2.0,
                "Fill" => sw / sh,
                _ => source.Width / source.Height,
            };

            double dw, dh;
            if (aspectMode == "Fill")
            {
                // The larger scale covers both axes, so one dimension overflows and is cropped by
                // the centred rect.
                var cover = Math.Max(sw / source.Width, sh / source.Height);
                dw = source.Width * cover;
                dh = source.Height * cover;
            }
            else if (sw / sh > target)
            {
                dh = sh;
                dw = sh * target;
            }
            else
            {
                dw = sw;
                dh = sw / target;
            }
            // The rect is centred; for Fill its origin is negative, which ClipToBounds crops.
            return new Rect((sw - dw) / 2, (sh - dh) / 2, dw, dh);
        }
    }
}
