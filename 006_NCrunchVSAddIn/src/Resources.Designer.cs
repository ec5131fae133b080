namespace nCrunch.VSAddIn;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
internal class Resources {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resources() {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
        get {
            if ((resourceMan == null)) {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("nCrunch.VSAddIn.Resources", typeof(Resources).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }
    
    internal static global::System.Drawing.Bitmap BlackX {
        get {
            object obj = ResourceManager.GetObject("BlackX", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap CopyClipboardDark {
        get {
            object obj = ResourceManager.GetObject("CopyClipboardDark", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap CopyClipboardLight {
        get {
            object obj = ResourceManager.GetObject("CopyClipboardLight", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap Deduplicate_Dark {
        get {
            object obj = ResourceManager.GetObject("Deduplicate_Dark", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap Deduplicate_Light {
        get {
            object obj = ResourceManager.GetObject("Deduplicate_Light", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap Error {
        get {
            object obj = ResourceManager.GetObject("Error", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap crunchlogo {
        get {
            object obj = ResourceManager.GetObject("crunchlogo", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap gridSquare {
        get {
            object obj = ResourceManager.GetObject("gridSquare", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap gridSquare_dark {
        get {
            object obj = ResourceManager.GetObject("gridSquare_dark", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap NCircle {
        get {
            object obj = ResourceManager.GetObject("NCircle", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap Pin {
        get {
            object obj = ResourceManager.GetObject("Pin", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap RDIConfig {
        get {
            object obj = ResourceManager.GetObject("RDIConfig", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static string TestList_Header {
        get {
            return ResourceManager.GetString("TestList_Header", resourceCulture);
        }
    }
    
    internal static global::System.Drawing.Bitmap Warning {
        get {
            object obj = ResourceManager.GetObject("Warning", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap Warning_Small {
        get {
            object obj = ResourceManager.GetObject("Warning_Small", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
    
    internal static global::System.Drawing.Bitmap WhiteX {
        get {
            object obj = ResourceManager.GetObject("WhiteX", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }
    }
}
