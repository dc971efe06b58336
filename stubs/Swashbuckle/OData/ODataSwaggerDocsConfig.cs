// Stand-in for Swashbuckle.OData (not served by the package registry): the options of
// new ODataSwaggerProvider(…).Configure(c => …) that the API sets.
using System.Web.Http.Dispatcher;

namespace Swashbuckle.OData
{
    public class ODataSwaggerDocsConfig
    {
        internal bool NavigationProperties { get; private set; }
        internal IAssembliesResolver AssembliesResolver { get; private set; }

        /// <summary>Also documents the paths of navigation properties: {EntitySet}({key})/{Navigation} and, for
        /// collections, {EntitySet}({key})/{Navigation}({relatedKey}).</summary>
        public void IncludeNavigationProperties() => NavigationProperties = true;

        /// <summary>The assemblies searched for controllers when the configuration's controller selector does not
        /// know the name that the OData routing conventions give (e.g. class DocsV1Controller for entity set Docs).</summary>
        public void SetAssembliesResolver(IAssembliesResolver assembliesResolver) => AssembliesResolver = assembliesResolver;
    }
}
