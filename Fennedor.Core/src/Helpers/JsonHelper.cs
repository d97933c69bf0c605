/*
 * Reads and writes JSON without throwing: each operation catches exceptions, logs them through
 * Splat's default logger and returns them in a result object. All reads go through Read, which
 * runs the text source and deserializes, while the async file variants just run the synchronous
 * ones on the thread pool.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Splat;

namespace Fennedor.Helpers
{
    /// <summary>
    /// Outcome of a JSON read or write: Successful, or Failed with the Exception that stopped it.
    /// </summary>
    public class JsonHelperResult
    {
        /// <summary>
        /// Success is derived from the absence of an exception, so setting Exception is the only
        /// way to mark a failure.
        /// </summary>
        public bool Successful => Exception == null;

        public bool Failed => !Successful;

        public Exception Exception { get; internal set; }
    }

    /// <summary>
    /// Outcome of a JSON read; Data is the object read (default when Failed).
    /// </summary>
    public class JsonHelperResult<T> : JsonHelperResult
    {
        public T Data { get; internal set; }
    }

    /// <summary>
    /// Reads and writes objects as indented JSON (Newtonsoft) in files or streams. Errors don't
    /// throw: they are logged and reported through the result.
    /// </summary>
    public static class JsonHelper
    {
        public static JsonHelperResult<T> ReadFromFile<T>(string path)
            => Read<T>(() => System.IO.File.ReadAllText(path), path);

        public static Task<JsonHelperResult<T>> ReadFromFileAsync<T>(string path)
            => Task.Run(() => ReadFromFile<T>(path));

        public static async Task<JsonHelperResult<T>> ReadFromFileStreamAsync<T>(TextReader reader)
        {
            string text;
            try
            {
                // Read errors are caught here so they are logged as stream failures; parse errors
                // are left to Read.
                text = await reader.ReadToEndAsync();
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, "Reading JSON from a stream failed");
                return new JsonHelperResult<T> { Exception = ex };
            }
            // "stream" stands in for a path in Read's log and error messages.
            return Read<T>(() => text, "stream");
        }

        public static JsonHelperResult WriteToFile(string path, object data)
        {
            var result = new JsonHelperResult();
            try
            {
                // Serialization runs inside the try, so an object that cannot be serialized is
                // reported the same way as an I/O failure.
                System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, $"Writing JSON to {path} failed");
                result.Exception = ex;
            }
            return result;
        }

        public static Task<JsonHelperResult> WriteToFileAsync(string path, object data)
            => Task.Run(() => WriteToFile(path, data));

        public static async Task<JsonHelperResult> WriteToFileStreamAsync(TextWriter writer, object data)
        {
            var result = new JsonHelperResult();
            try
            {
                // The writer is flushed but not closed, so the caller keeps ownership of it.
                await writer.WriteAsync(JsonConvert.SerializeObject(data, Formatting.Indented));
                await writer.FlushAsync();
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, "Writing JSON to a stream failed");
                result.Exception = ex;
            }
            return result;
        }

        private static JsonHelperResult<T> Read<T>(Func<string> readText, string source)
        {
            var result = new JsonHelperResult<T>();
            try
            {
                // The text source runs inside the try, so a missing file is caught and logged just
                // like bad JSON.
                result.Data = JsonConvert.DeserializeObject<T>(readText());
                // Text that parses to null, such as the literal null, is reported as Failed with
                // an InvalidDataException even though nothing was thrown.
                if (result.Data == null)
                    result.Exception = new InvalidDataException($"{source} holds no JSON object");
            }
            catch (Exception ex)
            {
                LogHost.Default.Error(ex, $"Reading JSON from {source} failed");
                result.Exception = ex;
            }
            return result;
        }
    }
}
