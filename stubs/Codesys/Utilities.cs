// Stand-in for the CODESYS utility library (_3S.CoDeSys.Utilities): the collections, string
// builder and file helpers the plug-in uses, on top of the .NET classes that do the work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace _3S.CoDeSys.Utilities
{
    public class LList<T> : List<T>
    {
        public LList() { }

        public LList(IEnumerable<T> items) : base(items) { }

        public new LList<T> FindAll(Predicate<T> match) => new LList<T>(base.FindAll(match));
    }

    public class LDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }

    public class LSortedList<TKey, TValue> : SortedList<TKey, TValue> { }

    public static class LCollectionExtensions
    {
        public static LList<T> ToLList<T>(this IEnumerable<T> source) => new LList<T>(source);
    }

    public class LStringBuilder
    {
        private readonly StringBuilder _builder = new StringBuilder();

        public LStringBuilder Append(char value) { _builder.Append(value); return this; }

        public LStringBuilder Append(string value) { _builder.Append(value); return this; }

        public LStringBuilder Append(byte value) { _builder.Append(value); return this; }

        public override string ToString() => _builder.ToString();
    }

    public static class AuthFile
    {
        public static void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
    }

    public class AuthFileStream : FileStream
    {
        public AuthFileStream(string path, FileMode mode) : base(path, mode) { }
    }

    public static class LongPathFile
    {
        public static AuthFileStream Open(string path, FileMode mode) => new AuthFileStream(path, mode);
    }

    public class ChunkedMemoryStream : MemoryStream
    {
        public ChunkedMemoryStream(byte[] buffer) : base(buffer) { }
    }
}
