using System.Reflection;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("mobiCARD")]
[assembly: AssemblyDescription("mobiCARD")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("AlnoRex Inc.")]
#if MOBIPESTORE
	[assembly: AssemblyProduct("mobiPE Store")]
    [assembly: AssemblyCopyright("Copyright ©2010-2011 AlnoRex Inc. All rights reserved.")]
#else
	[assembly: AssemblyProduct("mobiCARD")]
    [assembly: AssemblyCopyright("Copyright ©2010-2011 AlnoRex Inc. All rights reserved.")]
#endif
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyVersion("5.12.0.131")]
[assembly: AssemblyFileVersion("5.12.0.131")]
