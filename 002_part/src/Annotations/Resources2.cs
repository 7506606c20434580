/*
 * Lazily creates one ResourceManager for this assembly's resource set, caches it for every later
 * read, and separately stores a culture value that callers can get or set.
 */
namespace Annotations
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources2
    {
        /// <summary>
        /// Null until ResourceStore is first read; after that it holds the one shared manager.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Stays null unless a caller assigns it through Culture; nothing in this class reads it.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources2()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceStore
        {
            get
            {
                // The manager is built on the first read and then reused by every later read.
                if ((resourceMan == null))
                {
                    // The base name must match the embedded .resources manifest name, or lookups
                    // throw MissingManifestResourceException at runtime.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("产品图片生成.Properties.Resources", typeof(Resources2).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
    }
}
