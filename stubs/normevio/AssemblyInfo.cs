// Stand-in for normevio.dll, the reader program's assembly (a host program, not rebuilt). TelraVo's ReaderAssembly
// loads it from TelraVo's own folder and AssemblyUserDefineAttribute.GetValue reads these attributes.
using System.Reflection;
using TelraVo;

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyUserDefine("ReaderExeName", "normevio")]
