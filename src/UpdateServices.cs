using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace VoxelFPS.Launcher
{
    public enum UpdateOutcome { Updated, UpToDate, Offline, Refused, Busy, Cancelled, Failed }

    internal interface IFlowView : IUpdateView
    {
        void Info(string text);
    }

    public interface IUpdateView
    {
        void Status(string text);
        void Progress(long done, long total);
        /// <summary>
        /// The form backs this with a flag set by its close button and polled during work.
        /// </summary>
        bool Cancelled { get; }
    }
}
