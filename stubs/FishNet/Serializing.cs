// Small working replacement for FishNet's serializing (FishNet.Serializing): a byte-buffer Writer
// and Reader, and the per-type holders of the write and read functions that a program registers.
using System;
using System.IO;
using System.Text;

namespace FishNet.Serializing
{
    public class Writer
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _out;
        public Writer() { _out = new BinaryWriter(_stream, Encoding.UTF8); }

        public void WriteInt32(int value) => _out.Write(value);
        public void WriteSingle(float value) => _out.Write(value);
        public void WriteBoolean(bool value) => _out.Write(value);
        public void WriteUInt8Unpacked(byte value) => _out.Write(value);

        /// <summary>A length of -1 stands for null, so null and empty stay apart.</summary>
        public void WriteString(string value)
        {
            if (value == null) { _out.Write(-1); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            _out.Write(bytes.Length);
            _out.Write(bytes);
        }

        public byte[] ToArray() { _out.Flush(); return _stream.ToArray(); }
    }

    public class Reader
    {
        private readonly BinaryReader _in;
        public Reader(byte[] data) { _in = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }

        public int ReadInt32() => _in.ReadInt32();
        public float ReadSingle() => _in.ReadSingle();
        public bool ReadBoolean() => _in.ReadBoolean();
        public byte ReadUInt8Unpacked() => _in.ReadByte();

        public string ReadStringAllocated()
        {
            int length = _in.ReadInt32();
            if (length < 0) return null;
            return Encoding.UTF8.GetString(_in.ReadBytes(length));
        }
    }

    public static class GenericWriter<T>
    {
        private static Action<Writer, T> _write;
        public static void SetWrite(Action<Writer, T> write) => _write = write;

        internal static byte[] Serialize(T value)
        {
            if (_write == null) throw new InvalidOperationException($"Type {typeof(T).FullName} has no registered writer and cannot be serialized.");
            var w = new Writer();
            _write(w, value);
            return w.ToArray();
        }
    }

    public static class GenericReader<T>
    {
        private static Func<Reader, T> _read;
        public static void SetRead(Func<Reader, T> read) => _read = read;

        public static T Deserialize(byte[] data)
        {
            if (_read == null) throw new InvalidOperationException($"Type {typeof(T).FullName} has no registered reader and cannot be deserialized.");
            return _read(new Reader(data));
        }
    }
}
