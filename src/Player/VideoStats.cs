/*
 * Collects playback counters that the video surfaces write, and Sample turns the counter growth
 * since the last sample into decode and render rates. Reset zeroes the counters for a new format
 * or renderer, and ToString gives the one-line summary.
 */
using System;
using Avalonia;
using LibVLCSharp.Shared;

namespace NorviLia.Player
{
    // Playback numbers for an on-screen overlay: pictures decoded, rendered and
    // dropped, plus the decode and render rates.
    public sealed class VideoStats
    {
        public long Decoded, Rendered, Dropped;
        public uint Width, Height;
        public string Renderer = "";
        private DateTime _last = DateTime.UtcNow;
        private long _lastDecoded, _lastRendered;
        public double DecodeFps, RenderFps;

        public void Reset(uint w, uint h, string renderer)
        {
            Width = w;
            Height = h;
            Renderer = renderer;
            Decoded = Rendered = Dropped = 0;
            _lastDecoded = _lastRendered = 0;
            _last = DateTime.UtcNow;
        }

        // Recomputes the rates at most every 200ms.
        public void Sample()
        {
            var now = DateTime.UtcNow;
            var dt = (now - _last).TotalSeconds;
            // E.g. 15 more decoded pictures over 0.5 s gives 30 fps. Reset leaves the rates alone,
            // so the old rates show until the next sample.
            if (dt <= 0.2) return;
            DecodeFps = (Decoded - _lastDecoded) / dt;
            RenderFps = (Rendered - _lastRendered) / dt;
            _lastDecoded = Decoded; _lastRendered = Rendered;
            _last = now;
        }

        public override string ToString() =>
            $"{Renderer}  {Width}x{Height}  decode {DecodeFps:0.0} fps  render {RenderFps:0.0} fps  dropped {Dropped}";
    }
}
