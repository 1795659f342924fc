/// <summary>
///   A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
internal sealed class LocalizedResources {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal LocalizedResources() {
    }
    
    /// <summary>
    ///   Returns the cached ResourceManager instance used by this class.
    /// </summary>
    internal static global::System.Resources.ResourceManager GetResourceManager() {
        if (object.ReferenceEquals(resourceMan, null)) {
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(ResourceStringDecoder.ResolveString(-1705439767), typeof(LocalizedResources).Assembly);
            resourceMan = temp;
        }
        return resourceMan;
    }
    
    internal static global::System.Globalization.CultureInfo GetResourceCulture() {
        return resourceCulture;
    }
    
    /// <summary>
    ///   Overrides the current thread's CurrentUICulture property for all
    ///   resource lookups using this strongly typed resource class.
    /// </summary>
    internal static void SetResourceCulture(global::System.Globalization.CultureInfo value) {
        resourceCulture = value;
    }

    internal static string GetMessage01() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705439816), resourceCulture);
    }

    internal static string GetMessage02() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705439865), resourceCulture);
    }

    internal static string GetMessage03() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705439879), resourceCulture);
    }

    internal static string GetMessage04() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705439992), resourceCulture);
    }

    internal static string GetMessage05() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440114), resourceCulture);
    }

    internal static string GetMessage06() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440150), resourceCulture);
    }

    internal static string GetMessage07() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440205), resourceCulture);
    }

    internal static string GetMessage08() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440350), resourceCulture);
    }

    internal static string GetMessage09() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440393), resourceCulture);
    }

    internal static string GetMessage10() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440447), resourceCulture);
    }

    internal static string GetMessage11() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440778), resourceCulture);
    }

    internal static string GetMessage12() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440821), resourceCulture);
    }

    internal static string GetMessage13() {
        return GetResourceManager().GetString(ResourceStringDecoder.ResolveString(-1705440882), resourceCulture);
    }
}
