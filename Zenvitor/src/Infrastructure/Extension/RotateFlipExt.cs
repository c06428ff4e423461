using System.Drawing;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// RotateFlipType as the 8 orientations (clockwise quarter turns, then an optional horizontal flip)
    /// that compose like the symmetries of a square.
    /// </summary>
    public static class RotateFlipExt
    {
        /// <summary>The orientation after applying next on top of current: Rotate90FlipNone.Plus(Rotate90FlipNone) gives Rotate180FlipNone.</summary>
        public static RotateFlipType Plus(this RotateFlipType current, RotateFlipType next)
        {
            Split(current, out var turns, out var flipped);
            Split(next, out var nextTurns, out var nextFlipped);
            // A flip mirrors the direction of any later turn.
            return Join(turns + (flipped ? -nextTurns : nextTurns), flipped ^ nextFlipped);
        }

        /// <summary>The change that leads from origin to current, so that origin.Plus(current.Minus(origin)) == current.</summary>
        public static RotateFlipType Minus(this RotateFlipType current, RotateFlipType origin)
        {
            Split(current, out var turns, out var flipped);
            Split(origin, out var originTurns, out var originFlipped);
            return Join(originFlipped ? originTurns - turns : turns - originTurns, flipped ^ originFlipped);
        }

        private static void Split(RotateFlipType value, out int turns, out bool flipped)
        {
            turns = (int)value & 3;
            flipped = ((int)value & 4) != 0;
        }

        private static RotateFlipType Join(int turns, bool flipped)
        {
            return (RotateFlipType)((((turns % 4) + 4) % 4) | (flipped ? 4 : 0));
        }
    }
}
