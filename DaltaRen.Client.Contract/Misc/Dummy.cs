namespace DaltaRen.Client.Contract.Misc
{
    public interface IDataConverter
    {
        string[] Decode(byte[] data, string key);
        byte[] Encode(string text, string key);
        string[] Decode(byte[] data, byte[] key);
        byte[] Encode(string text, byte[] key);
    }

    public interface ITextStore
    {
        string Read(string name);
        string[] ReadAll(string name);
        void Write(string name, string value);
    }

    /// <summary>
    /// The data converter under its export name: _1 = Decode, _2 = Encode.
    /// </summary>
    public interface I1
    {
        string[] _1(byte[] data, string key);
        byte[] _2(string text, string key);
        string[] _1(byte[] data, byte[] key);
        byte[] _2(string text, byte[] key);
    }

    /// <summary>
    /// The text store under its export name: _1 = Read, _2 = ReadAll, _3 = Write.
    /// </summary>
    public interface I2
    {
        string _1(string name);
        string[] _2(string name);
        void _3(string name, string value);
    }
}
