// Stand-in for the Easy.MessageHub package, which NuGet does not serve here: the program
// registers a hub but calls none of its members.
namespace Easy.MessageHub;

public interface IMessageHub
{
}

public class MessageHub : IMessageHub
{
}
