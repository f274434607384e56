/*
 * Exception type that carries only a message about a ROM source problem.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Infinite {
    public sealed class RomSourceException : Exception {
        public RomSourceException(string message) : base(message) { }
    }
}
