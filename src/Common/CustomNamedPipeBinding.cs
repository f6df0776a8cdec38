using System.Security.Principal;
using System.ServiceModel.Channels;

namespace BravaRex.Common
{
    /// <summary>
    /// net.pipe binding shared by the service and its clients: binary message encoding over the
    /// named-pipe transport, open to the users and groups added.
    /// </summary>
    public class CustomNamedPipeBinding : Binding
    {
        private readonly BinaryMessageEncodingBindingElement encoding = new BinaryMessageEncodingBindingElement();
        private readonly PipeTransportBindingElement transport = new PipeTransportBindingElement();

        public override string Scheme
        {
            get { return this.transport.Scheme; }
        }

        public void AddUserOrGroup(SecurityIdentifier sid)
        {
            this.transport.AllowedUsers.Add(sid);
        }

        public override BindingElementCollection CreateBindingElements()
        {
            return new BindingElementCollection(new BindingElement[] { this.encoding, this.transport });
        }
    }
}
