using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace CalleRex
{
    namespace Properties
    {
        [DebuggerNonUserCode]
        [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
        internal class Resources
        {
            private static ResourceManager resourceMan;

            private static CultureInfo resourceCulture;

            internal Resources()
            {
            }

            [EditorBrowsable(EditorBrowsableState.Advanced)]
            internal static ResourceManager Manager
            {
                get
                {
                    if (resourceMan == null)
                    {
                        resourceMan = new ResourceManager("CalleRex.Properties.Resources", typeof(Resources).Assembly);
                    }
                    return resourceMan;
                }
            }

            [EditorBrowsable(EditorBrowsableState.Advanced)]
            internal static CultureInfo Culture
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

            internal static string DefaultText
            {
                get
                {
                    return Manager.GetString("BDSelector_ApplyApplicationCB_SaveAsDefault_Prompt", resourceCulture);
                }
            }
        }
    }
}
