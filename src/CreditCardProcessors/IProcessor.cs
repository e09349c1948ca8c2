/*
 * Contract for card processors: ProcessTransaction runs a request, and GetResponse returns its
 * reply.
 */
namespace TcpIpManager.CreditCardProcessors
{
    public interface IProcessor
    {
        string GetResponse();
        void ProcessTransaction(string data);
    }
}
