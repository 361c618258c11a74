using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Solnevex.Remote
{
        public sealed class SlotState
        {
            public int Index { get; set; }
            public string Label { get; set; } = "";
            public string? ColorHex { get; set; }
            public bool HasClip { get; set; }
        }

        public sealed class SoundboardState
        {
            public int? RecordingSlot { get; set; }
            public int? PlayingSlot { get; set; }
            public double? PlayingDurationMs { get; set; }
            public List<SlotState> Slots { get; set; } = new();
        }
}
