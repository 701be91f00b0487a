using System.Globalization;
using Jotunn.Entities;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Freeze the local bear-hug animator on any stage of the sequence so its pose can be read
    /// off a screenshot. Each stage also has its own default hold time, so the frozen frame sits
    /// at roughly the matching point in it.
    /// </summary>
    internal class ThorPoseCommand : ConsoleCommand
    {
        public override string Name => "thorpose";
        public override string Help => "Freeze a stage of Thor's bear-hug pose: windup, lunge, miss, hold, swing, fly, toss, uppercut, off [time]";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || args.Length == 0) return;
            float parsed;
            // Invariant culture so "0.5" parses on any locale. A missing, unparsable or negative
            // time falls back to the stage's default hold.
            float time = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : -1f;
            float hold;
            int state;
            // Any unlisted word, including "off", gives state 0 with no hold.
            switch (args[0].ToLowerInvariant())
            {
                // Several words share an animator state and differ only in hold time. For example,
                // windup and lunge both freeze state 4, at 0.4s and 0.7s.
                case "windup":    state = 4; hold = 0.400f; break;
                case "lunge":     state = 4; hold = 0.700f; break;
                case "miss":      state = 5; hold = 0.150f; break;
                case "hold":      state = 1; hold = 0.500f; break;
                case "swing":     state = 2; hold = 0.325f; break;
                case "fly":       state = 2; hold = 1.650f; break;
                case "toss":      state = 6; hold = 0.260f; break;
                case "cocked":    state = 6; hold = 0.650f; break;
                case "drop":      state = 3; hold = 0.250f; break;
                case "uppercut":  state = 3; hold = 0.500f; break;
                case "finish":    state = 3; hold = 0.850f; break;
                default:          state = 0; hold = 0f;     break;
            }
            ThorHugPose.Get(player).Preview(state, time >= 0f ? time : hold);
        }
    }
}
