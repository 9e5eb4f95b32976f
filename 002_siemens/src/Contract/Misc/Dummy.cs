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
}
