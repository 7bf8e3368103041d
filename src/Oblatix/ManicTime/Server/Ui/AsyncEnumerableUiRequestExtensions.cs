/*
 * Streams an async sequence to a stream as newline-delimited JSON, one compact JSON value per
 * item. Each record is flushed as soon as it is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

public static class AsyncEnumerableUiRequestExtensions
{
    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
    {
        await foreach (var item in items.WithCancellation(cancellationToken))
        {
            await JsonSerializer.SerializeAsync(stream, item, UiRequestJsonOptions.DefaultNotIndented);
            await stream.WriteAsync(NewLine, cancellationToken);
            // The flush after every record lets a reader consume each item as it arrives rather
            // than waiting for buffered output.
            await stream.FlushAsync(cancellationToken);
        }
    }
}
