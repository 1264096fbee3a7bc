using System.Linq;
using System.Reflection;

//assembly version and assembly file version should be derived automatically from AssemblyVersion.Build.cs using msbuild 
[assembly: AssemblyTitle(Info.TITLE)]
[assembly: AssemblyDescription(Info.TITLE + " " + Info.VERSIONDISPLAY + " " + Info.ALIASDISPLAY)]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany(Info.COMPANY)]
[assembly: AssemblyProduct(Info.COMPANY + "(R) " + Info.PRODUCT)]
[assembly: AssemblyCopyright(Info.COPYRIGHT)]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
