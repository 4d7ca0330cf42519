// Stand-in for the maker's configuration library, which is not to be had: the service's
// settings, copied from the host's appSettings and writable so that a host or test can set a
// key before first use.
namespace Minotia.Configuration {
    using System.Collections.Specialized;
    public static class ConfigurationManager {
        public static readonly NameValueCollection ServiceAppSettings = new NameValueCollection(System.Configuration.ConfigurationManager.AppSettings);
    }
}
