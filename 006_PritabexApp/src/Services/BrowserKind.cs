using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pritabex.Security;

namespace Pritabex.App.Services
{
    public enum BrowserKind
    {
        /// <summary>
        /// Chrome is zero, so an unset BrowserKind reads as Chrome.
        /// </summary>
        Chrome,
        Edge,
        Brave,
        Firefox,
        Opera,
    }
}
