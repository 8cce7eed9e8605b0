using System;

namespace Welmelio.Pgn
{
    /// <summary>
    /// The data of one packet, known by its parameter group number.
    /// </summary>
    public interface IPgn
    {
        uint Pgn { get; }
    }
}
