/*
 * Runs file opens and existence checks through Retry, which repeats a failing operation with
 * doubling pauses. Before each retry it reopens the network connection the network manager reports
 * for the path. If every attempt fails, it throws ConnectionException carrying the last error.
 */
using System;
using System.IO;
using System.Threading;
using SOS.Client.Core.Domain;
using DorbeVex.Client.Library;
using DorbeVex.Client.Library.Exceptions;

internal sealed class RetryingFileReader : IFileReader
{
    private readonly INetworkManager networkManager;

    public RetryingFileReader(INetworkManager networkManager)
    {
        if (networkManager == null)
        {
            throw new ArgumentNullException(ResourceStringDecoder.ResolveString(-1705433111));
        }

        this.networkManager = networkManager;
    }

    public Stream Open(DataUnit unit)
    {
        // Ten attempts; the path is computed once, before the first try.
        return Retry<Stream>(unit.OpenRead, unit.Path(), 10);
    }

    public Boolean Exists(String path)
    {
        // Seven attempts, so the pauses total 500 + 1000 + ... + 32000 = 63500 ms before the
        // exception.
        return Retry<Boolean>(() => Alphaleonis.Win32.Filesystem.File.ExistsEx(path), path, 7);
    }

    private T Retry<T>(Func<T> operation, String path, Int32 attempts)
    {
        var delay = 250;
        Exception lastError = null;

        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                // Only retries reconnect. An exception from GetNetConnection or Open counts as a
                // failed attempt, just like one from the operation.
                if (lastError != null)
                {
                    var connection = networkManager.GetNetConnection(path);

                    if (connection != null)
                    {
                        connection.Open();
                    }
                }

                return operation();
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            // The first pause is 500 ms and each later one doubles. A pause also follows the last
            // attempt, so ten attempts wait 511500 ms in all before throwing.
            delay *= 2;
            Thread.Sleep(delay);
        }

        // With attempts of 0 or less nothing runs, and the inner exception is null.
        throw new ConnectionException(DorbeVex.Common.Resources.CloudFile_GetNewTargetStream_Cannot_continue_processing_a_network_file_due_to_connection_loss_, lastError);
    }
}
