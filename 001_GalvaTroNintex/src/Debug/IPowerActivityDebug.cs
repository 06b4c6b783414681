using System;
using System.ServiceModel;

namespace GalvaTro.Nintex.Debug
{
    /// <summary>
    /// Contract of the debug console that a script run with the debug option talks to.
    /// </summary>
    [ServiceContract]
    public interface IPowerActivityDebug
    {
        [OperationContract(Name = "Write")]
        void Write(string value, ConsoleColor foregroundColor);

        [OperationContract(Name = "WriteWithBackground")]
        void Write(string value, ConsoleColor foregroundColor, ConsoleColor backgroundColor);

        [OperationContract]
        string ReadLine();
    }
}
