/*
 * Supplies assemblies the runtime cannot find by loading them from resources embedded in this
 * assembly. The static constructor calls Register, which attaches ResolveFromResources to the
 * default load context's Resolving event once; that handler then maps each failed lookup to a
 * resource name.
 */
namespace WelleRex
{
    internal static class EmbeddedAssemblyResolver
    {
        private static bool registered;
        private static readonly object syncRoot;

        static EmbeddedAssemblyResolver()
        {
            registered = false;
            syncRoot = new object();
            Register();
        }

        public static void Register()
        {
            // The lock and flag stop repeated or concurrent calls from attaching the handler
            // twice.
            lock (syncRoot)
            {
                if (registered)
                {
                    return;
                }
                registered = true;
                global::System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += ResolveFromResources;
            }
        }

        private static global::System.Reflection.Assembly ResolveFromResources(global::System.Runtime.Loader.AssemblyLoadContext loadContext, global::System.Reflection.AssemblyName assemblyName)
        {
            // For example, a request for Foo.Bar looks up the resource Foo.Bar.dll.
            string resourceName = assemblyName.Name + ".dll";
            using (global::System.IO.Stream resourceStream = typeof(EmbeddedAssemblyResolver).Assembly.GetManifestResourceStream(resourceName))
            {
                // Null tells the runtime this handler has no match for the requested name.
                if (resourceStream == null)
                {
                    return null;
                }
                global::System.IO.MemoryStream buffer = new global::System.IO.MemoryStream();
                try
                {
                    resourceStream.CopyTo(buffer);
                    return loadContext.LoadFromStream(new global::System.IO.MemoryStream(buffer.ToArray()));
                }
                finally
                {
                    if (buffer != null)
                    {
                        buffer.Dispose();
                    }
                }
            }
        }
    }
}
