/*
 * Holds an update's outcome as status, version and message text plus a file count and byte total,
 * and Json returns them as a dictionary under lowercase keys.
 */
using System;
using System.Collections.Generic;

namespace Infinite
{
    public sealed class UpdateResult
    {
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
