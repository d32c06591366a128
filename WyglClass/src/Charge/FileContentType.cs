/*
 * Maps a file extension to a MIME type through a fixed case-insensitive table, falling back to
 * application/octet-stream for a null or unknown extension.
 */
using System;
using System.Collections.Generic;

namespace WyglClass.Charge
{
    /// <summary>
    /// MIME type of a file from its extension (the attachment kinds sent to the image centre);
    /// application/octet-stream for any other.
    /// </summary>
    public static class FileContentType
    {
        /// <summary>
        /// OrdinalIgnoreCase makes ".PDF" and ".pdf" find the same entry. Keys include the leading
        /// dot, so "pdf" alone is not found.
        /// </summary>
        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".pdf", "application/pdf" }, { ".ofd", "application/ofd" }, { ".xml", "text/xml" }, { ".txt", "text/plain" },
            { ".xls", "application/vnd.ms-excel" }, { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".doc", "application/msword" }, { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" }, { ".bmp", "image/bmp" },
            { ".tif", "image/tiff" }, { ".tiff", "image/tiff" }, { ".zip", "application/zip" }, { ".rar", "application/x-rar-compressed" }
        };

        public static string GetMimeType(string extension)
        {
            string type;
            // The null test comes first because Dictionary.TryGetValue throws on a null key. For
            // example, ".Docx" gives the Word MIME type, while "" and null give
            // application/octet-stream.
            return extension != null && types.TryGetValue(extension, out type) ? type : "application/octet-stream";
        }
    }
}
