using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Infinite
{
    /// <summary>
    /// Outcome of an update, reported as a dictionary.
    /// </summary>
    public sealed class UpdateResult
    {
        /// <summary>
        /// Defaults to empty strings, so the reported strings are never null.
        /// </summary>
        public string Status = "", Version = "", Message = "";
        public int Files;
        public long Bytes;
        public Dictionary<string, object> Json()
        {
            return new Dictionary<string, object>
            {
                { "status", Status },
                { "version", Version },
                { "message", Message },
                { "files", Files },
                { "bytes", Bytes }
            };
        }
    }
}
