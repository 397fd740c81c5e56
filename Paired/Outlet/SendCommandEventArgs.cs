/*
 * Carries one outgoing request from an outlet: the outlet's id, the command name and a single
 * string parameter.
 */
namespace Paired.Outlet
{
    public class SendCommandEventArgs
    {
        public string Id { get; set; }
        public string Command { get; set; }
        public string Params { get; set; }

        public SendCommandEventArgs(string id, string command, string parameters)
        {
            Id = id;
            Command = command;
            Params = parameters;
        }
    }
}
