/*
 * Declares a transport that fetches the manifest and blobs, and a disposable lease on a running
 * client.
 */
using System;

namespace ClassicPatcher
{
    public interface ITransport
    {
        byte[] Manifest();
        void Blob(string hash, string destination, long length, Action<long> received);
    }

    interface IRunningClientLease : IDisposable
    {
        bool IsAlive { get; }
    }
}
