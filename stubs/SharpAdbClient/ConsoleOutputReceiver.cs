// Stands in for the SharpAdbClient package: holds a shell command's output
namespace SharpAdbClient
{
    public class ConsoleOutputReceiver
    {
        internal string Output { get; set; } = "";

        public override string ToString()
        {
            return Output;
        }
    }
}
