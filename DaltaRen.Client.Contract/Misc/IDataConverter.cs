namespace DaltaRen.Client.Contract.Misc
{
    public interface IDataConverter
    {
        string[] Decode(byte[] data, string key);
        byte[] Encode(string text, string key);
        string[] Decode(byte[] data, byte[] key);
        byte[] Encode(string text, byte[] key);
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
}
