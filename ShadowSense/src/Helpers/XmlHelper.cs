/*
 * Turns objects of a chosen type into XML files or strings and back with XmlSerializer, each call
 * running inside Task.Run and reporting the outcome in an XmlHelperResult instead of throwing.
 * Reads can first pass the text through RepairXmlString, which rewrites true and false values in
 * any letter case to lowercase. The read path goes from CreateStreamReader or CreateStringReader
 * into an XmlTextReader with no resolver, then to Deserialize. Every caught exception passes
 * through ConvertToState, which maps it to Failed and keeps the message in ErrorMsg.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;


namespace ShadowSense.Helpers
{
    /// <summary>
    /// Outcome of an operation that returns no data. Successful and Failed are both derived from
    /// State, so exactly one of them is true; ErrorMsg is null on OK and holds the exception
    /// message otherwise.
    /// </summary>
    internal struct XmlHelperResult
    {
        public readonly XmlHelperState State;

        public readonly string ErrorMsg;

        public XmlHelperResult ( XmlHelperState state, String errorMsg )
        {
            this.State = state;
            this.ErrorMsg = errorMsg;
        }

        public Boolean Successful
        {
            get { return ( this.State == XmlHelperState.OK ); }
        }

        public Boolean Failed
        {
            get { return ( this.State != XmlHelperState.OK ); }
        }
    }

    /// <summary>
    /// Same as XmlHelperResult but with a payload; on failure the methods here leave Data at
    /// default, which is null for the class types they accept.
    /// </summary>
    internal struct XmlHelperResult<TData>
    {
        public readonly XmlHelperState State;

        public readonly string ErrorMsg;

        public readonly TData Data;

        public XmlHelperResult ( XmlHelperState state, String errorMsg, TData data )
        {
            this.State = state;
            this.ErrorMsg = errorMsg;
            this.Data = data;
        }

        public Boolean Successful
        {
            get { return ( this.State == XmlHelperState.OK ); }
        }

        public Boolean Failed
        {
            get { return ( this.State != XmlHelperState.OK ); }
        }
    }

    internal static class XmlHelper
    {
        /// <summary>
        /// Matches a boolean between '&gt;' and '&lt;' in any case with optional surrounding
        /// whitespace, so "&lt;On&gt; True &lt;/On&gt;" is rewritten to
        /// "&lt;On&gt;true&lt;/On&gt;".
        /// </summary>
        private static Regex trueElement = new Regex(">\\s*?true\\s*?<", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex falseElement = new Regex(">\\s*?false\\s*?<", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches a quoted true or false in any case anywhere in the text, so Enabled="TRUE"
        /// becomes Enabled="true".
        /// </summary>
        private static Regex trueAttribute = new Regex("\"true\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex falseAttribute = new Regex("\"false\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Runs on the thread pool. A missing file, a read error or a parse error all come back as
        /// a Failed result with the exception message, unless throwException asks for the
        /// exception itself.
        /// </summary>
        public static Task<XmlHelperResult<TData>> ReadFromFileAsync<TData>(String filePath, Boolean fixXml = true, Boolean throwException = false) where TData : class, new()
        {
            return Task.Run(() =>
            {
                TData data = default(TData);

                try
                {
                    using (TextReader reader = XmlHelper.CreateStreamReader(filePath, fixXml))
                    using (XmlTextReader xmlTextReader = new XmlTextReader(reader))
                    {
                        // With no resolver, the reader does not fetch external resources such as
                        // DTDs or external entities named in the document.
                        xmlTextReader.XmlResolver = null;

                        XmlSerializer serializer = new XmlSerializer(typeof(TData));

                        data = (TData)serializer.Deserialize(xmlTextReader);

                        xmlTextReader.Close();
                    }

                    return new XmlHelperResult<TData>(XmlHelperState.OK, null, data);
                }
                catch (Exception exception)
                {
                    // The bare throw rethrows inside the task, so the returned task faults and
                    // awaiting it raises the original exception instead of returning a Failed
                    // result.
                    if (throwException) throw;
                    return new XmlHelperResult<TData>(XmlHelper.ConvertToState(exception), exception.Message, default(TData));
                }
            });
        }

        /// <summary>
        /// Creates or overwrites the file (append is false) with indented XML. Unlike
        /// ReadFromFileAsync it has no throwException option; every exception becomes a Failed
        /// result.
        /// </summary>
        public static Task<XmlHelperResult> WriteToFileAsync<TData>(String filePath, TData data) where TData : class, new()
        {
            return Task.Run(() =>
            {
                try
                {
                    using (StreamWriter streamWriter = new StreamWriter(filePath, false))
                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(streamWriter))
                    {
                        xmlTextWriter.Formatting = Formatting.Indented;

                        XmlSerializer serializer = new XmlSerializer(typeof(TData));

                        serializer.Serialize(xmlTextWriter, data);

                        xmlTextWriter.Close();
                    }

                    return new XmlHelperResult(XmlHelperState.OK, null);
                }
                catch (Exception exception)
                {
                    return new XmlHelperResult(XmlHelper.ConvertToState(exception), exception.Message);
                }
            });
        }

        /// <summary>
        /// String counterpart of ReadFromFileAsync. With fixXml, null or blank input becomes an
        /// empty string, so Deserialize fails for lack of a root element; without it, a null string
        /// makes StringReader throw. Both failures are caught and returned as Failed.
        /// </summary>
        public static Task<XmlHelperResult<TData>> ConvertToObjectAsync<TData>(String xmlContents, Boolean fixXml = true) where TData : class, new()
        {
            return Task.Run(() =>
            {
                TData data = default(TData);

                try
                {
                    using (TextReader reader = XmlHelper.CreateStringReader(xmlContents, fixXml))
                    using (XmlTextReader xmlTextReader = new XmlTextReader(reader))
                    {
                        xmlTextReader.XmlResolver = null;

                        XmlSerializer serializer = new XmlSerializer(typeof(TData));

                        data = (TData)serializer.Deserialize(xmlTextReader);

                        xmlTextReader.Close();
                    }

                    return new XmlHelperResult<TData>(XmlHelperState.OK, null, data);
                }
                catch (Exception exception)
                {
                    return new XmlHelperResult<TData>(XmlHelper.ConvertToState(exception), exception.Message, default(TData));
                }
            });
        }

        /// <summary>
        /// Produces unindented XML, unlike WriteToFileAsync. On failure Data is null.
        /// </summary>
        public static Task<XmlHelperResult<String>> ConvertToStringAsync<TData>(TData data) where TData : class, new()
        {
            return Task.Run(() =>
            {
                String xmlString = null;

                try
                {
                    using (StringWriter stringWriter = new StringWriter())
                    using (XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(TData));

                        serializer.Serialize(xmlTextWriter, data);

                        // Closing the XML writer first flushes its buffered output into
                        // stringWriter; ToString is read only after this so it sees the whole
                        // document.
                        xmlTextWriter.Close();

                        stringWriter.FlushAsync();

                        xmlString = stringWriter.ToString();

                        stringWriter.Close();
                    }

                    return new XmlHelperResult<String>(XmlHelperState.OK, null, xmlString);
                }
                catch (Exception exception)
                {
                    return new XmlHelperResult<String>(XmlHelper.ConvertToState(exception), exception.Message, null);
                }
            });
        }



        #region Reader Helper Methods

        /// <summary>
        /// XmlSerializer accepts only lowercase boolean literals, so a value such as "True" would
        /// otherwise fail to deserialize. Null or whitespace-only input returns String.Empty rather
        /// than null.
        /// </summary>
        private static String RepairXmlString(String xmlContents)
        {
            if (String.IsNullOrWhiteSpace(xmlContents))
            {
                return String.Empty;
            }

            xmlContents = trueElement.Replace(xmlContents, ">true<");
            xmlContents = falseElement.Replace(xmlContents, ">false<");

            xmlContents = trueAttribute.Replace(xmlContents, "\"true\"");
            xmlContents = falseAttribute.Replace(xmlContents, "\"false\"");

            return xmlContents;
        }

        private static TextReader CreateStringReader(String xmlContents, Boolean fixXml)
        {
            if (fixXml)
            {
                xmlContents = XmlHelper.RepairXmlString(xmlContents);
            }

            return new StringReader(xmlContents);
        }

        /// <summary>
        /// With fixXml the whole file is read into memory, repaired, and served from a
        /// StringReader; without it the file is streamed directly. The caller disposes the returned
        /// reader, and errors such as a missing file surface to the caller's catch block.
        /// </summary>
        private static TextReader CreateStreamReader(String filePath, Boolean fixXml)
        {
            if (fixXml)
            {
                String xmlContents = String.Empty;

                using (StreamReader stream = new StreamReader(filePath))
                {
                    xmlContents = stream.ReadToEnd();
                }

                xmlContents = XmlHelper.RepairXmlString(xmlContents);

                return new StringReader(xmlContents);
            }
            else
            {
                return new StreamReader(filePath);
            }
        }

        #endregion

        /// <summary>
        /// The exception is not inspected and every case maps to Failed, so callers can tell
        /// failures apart only by ErrorMsg.
        /// </summary>
        private static XmlHelperState ConvertToState(Exception exception)
        {
            return XmlHelperState.Failed;
        }
    }
}
