namespace CyviRelAPI {
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;


    [TypeIdentifierAttribute("7e3ee2b2-d2f5-4fb3-85b3-493d628d9a13", "CyviRelAPI.MFAuthType")]
    public enum MFAuthType {
        
        /// <summary>
        /// Numeric values must match the CyviRel COM type library, because they cross the interop
        /// boundary as-is.
        /// </summary>
        MFAuthTypeUnknown = 0,
        
        MFAuthTypeLoggedOnWindowsUser = 1,
        
        MFAuthTypeSpecificWindowsUser = 2,
        
        MFAuthTypeSpecificCyviRelUser = 3,
    }

    [TypeIdentifierAttribute("7e3ee2b2-d2f5-4fb3-85b3-493d628d9a13", "CyviRelAPI.MFLoginAccountType")]
    public enum MFLoginAccountType {
        
        MFLoginAccountTypeCyviRel = 1,
        
        MFLoginAccountTypeWindows = 2,
    }

    [TypeIdentifierAttribute("7e3ee2b2-d2f5-4fb3-85b3-493d628d9a13", "CyviRelAPI.MFServerConnection")]
    public enum MFServerConnection {
        
        MFServerConnectionAuthenticated = 1,
        
        MFServerConnectionAnonymous = 2,
    }

    /// <summary>
    /// A COM interface declaration; the GUID and dispatch IDs must match the CyviRel type library,
    /// or calls fail at run time.
    /// </summary>
    [ComImportAttribute()]
    [GuidAttribute("B84D8171-9DDB-493B-BDCF-A1990CCF7944")]
    [TypeIdentifierAttribute()]
    public interface INamedValues {
        
        /// <summary>
        /// The default dispatch ID lets this indexer read and write a value by name.
        /// </summary>
        [IndexerName("Value")]
        object this[[In()] [MarshalAs(UnmanagedType.BStr)] string ValueName] {
            [DispIdAttribute(0)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [DispIdAttribute(0)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
        
        Strings Names {
            [DispIdAttribute(2)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
