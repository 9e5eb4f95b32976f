namespace DaltaRen.Client.Contract.Misc
{
    public interface ITextStore
    {
        string Read(string name);
        string[] ReadAll(string name);
        void Write(string name, string value);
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
