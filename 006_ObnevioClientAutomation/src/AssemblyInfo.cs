using System.Resources;
using System.Runtime.InteropServices;
using System.Reflection;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("7dc829f4-daa2-430f-b36c-0b72e6b92479")]

//assembly version and assemlby file version will be derived automatically from AssemblyVersion.Build.cs using msbuild 
