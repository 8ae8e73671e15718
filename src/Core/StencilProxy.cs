using System.Net;

namespace Stencil.Core
{
    // Прокси, который пускает запросы к серверу каталога напрямую, минуя системный прокси;
    // остальные запросы идут через системный, как раньше.
    internal sealed class StencilProxy : IWebProxy
    {
        /// <summary>
        /// This is fixed to the default catalog host, so a different Server setting still goes
        /// through the system proxy.
        /// </summary>
        static readonly string TailnetHost = new Uri(Env.DefaultServer).Host;
        IWebProxy systemProxy;
        public StencilProxy(IWebProxy systemProxy) => this.systemProxy = systemProxy;
        static bool Direct(Uri destination) => destination.Host.Equals(TailnetHost, StringComparison.OrdinalIgnoreCase);
        public ICredentials? Credentials { get => systemProxy.Credentials; set => systemProxy.Credentials = value; }
        /// <summary>
        /// Returning the destination itself means no proxy is used.
        /// </summary>
        public Uri GetProxy(Uri destination) => Direct(destination) ? destination : systemProxy.GetProxy(destination);
        public bool IsBypassed(Uri destination) => Direct(destination) || systemProxy.IsBypassed(destination);
    }
}
