/*
 * Starts the engine through CreateProcess rather than Process.Start, with its stdin wired to NUL
 * and its stdout and stderr written to new log files in a given folder, and wraps the result in
 * NativeChild. Start opens the three handles as inheritable and builds a sorted Unicode
 * environment block from the ProcessStartInfo. It launches the child with no console window, and
 * its finally block closes the parent's copies of the handles and frees the block. NativeChild
 * keeps only the process handle and answers wait, exit-code and kill requests through it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
namespace TekkenTagNativeRecomp.Launcher
{
	public static class NativeSpawn
	{
		[StructLayout(LayoutKind.Sequential)] struct SecurityAttributes { public int size; public IntPtr descriptor; [MarshalAs(UnmanagedType.Bool)] public bool inherit; }
		[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct StartupInfo { public int size; public string reserved,desktop,title; public int x,y,cx,cy,charsX,charsY,fill; public int flags; public short show,reserved2; public IntPtr r2,input,output,error; }
		[StructLayout(LayoutKind.Sequential)] struct ProcessInformation { public IntPtr process,thread; public int pid,tid; }
		[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern IntPtr CreateFile(string name,uint access,uint share,ref SecurityAttributes sa,uint creation,uint attrs,IntPtr template);
		[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CreateProcess(string app,StringBuilder command,IntPtr pa,IntPtr ta,bool inherit,uint flags,IntPtr environment,string directory,ref StartupInfo startup,out ProcessInformation info);
		[DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
		public static NativeChild Start(ProcessStartInfo p,string logs) {
			// inherit=true makes every handle opened with sa inheritable, which the child needs in
			// order to receive them as its standard handles.
			Directory.CreateDirectory(logs);var sa=new SecurityAttributes{size=Marshal.SizeOf(typeof(SecurityAttributes)),inherit=true};var handles=new List<IntPtr>();IntPtr environmentBlock=IntPtr.Zero;
			// Share mode 1 lets others read the files and 128 is the normal file attribute; a
			// failed open throws with the last Win32 error, and handles opened before it are still
			// closed in finally.
			try{Func<string,uint,uint,IntPtr>open=(name,access,create)=>{var h=CreateFile(name,access,1,ref sa,create,128,IntPtr.Zero);if(h==new IntPtr(-1))throw new Win32Exception();handles.Add(h);return h;};
			// Flag 0x100 makes the child use these three handles. stdin opens the existing NUL
			// device for reading, and each log is created new for writing, so the call fails if
			// stdout.log or stderr.log already exists in that folder.
			var si=new StartupInfo{size=Marshal.SizeOf(typeof(StartupInfo)),flags=0x100,input=open("NUL",0x80000000,3),output=open(Path.Combine(logs,"stdout.log"),0x40000000,1),error=open(Path.Combine(logs,"stderr.log"),0x40000000,1)};
			// Windows expects name=value entries sorted case-insensitively, each ended by a null,
			// with one more null closing the block.
			var environment=p.EnvironmentVariables.Keys.Cast<string>().OrderBy(x=>x,StringComparer.OrdinalIgnoreCase);string block=string.Join("\0",environment.Select(k=>k+"="+p.EnvironmentVariables[k]))+"\0\0";environmentBlock=Marshal.StringToHGlobalUni(block);
			// 0x08000000 suppresses a console window and 0x400 marks the environment block as
			// Unicode; the command line begins with the quoted program path because the child
			// reads it as its first argument.
			var command=new StringBuilder(Service.Quote(p.FileName)+" "+p.Arguments);if(!CreateProcess(p.FileName,command,IntPtr.Zero,IntPtr.Zero,true,0x08000000|0x00000400,environmentBlock,p.WorkingDirectory,ref si,out var info))throw new Win32Exception();
			// The thread handle is not needed and is closed at once; the process handle passes to
			// NativeChild, which owns it from then on.
			CloseHandle(info.thread);return new NativeChild(info.pid,info.process);} finally{foreach(var h in handles)CloseHandle(h);if(environmentBlock!=IntPtr.Zero)Marshal.FreeHGlobal(environmentBlock);}
		}
	}
	public sealed class NativeChild
	{
		public int Id{get;private set;}
		Microsoft.Win32.SafeHandles.SafeFileHandle handle;
		public Task Monitor;
		[DllImport("kernel32.dll")] static extern uint WaitForSingleObject(Microsoft.Win32.SafeHandles.SafeFileHandle h,uint ms);
		[DllImport("kernel32.dll")] static extern bool GetExitCodeProcess(Microsoft.Win32.SafeHandles.SafeFileHandle h,out uint code);
		[DllImport("kernel32.dll")] static extern bool TerminateProcess(Microsoft.Win32.SafeHandles.SafeFileHandle h,uint code);
		public NativeChild(int id,IntPtr h){Id=id;handle=new Microsoft.Win32.SafeHandles.SafeFileHandle(h,true);}
		/// <summary>
		/// A negative timeout waits forever and 0 only polls; true means the process has ended,
		/// false that the time ran out, and a failed wait throws.
		/// </summary>
		public bool WaitForExit(int timeout=-1){uint r=WaitForSingleObject(handle,(uint)(timeout<0?-1:timeout));if(r==uint.MaxValue)throw new Win32Exception();return r==0;}
		public bool HasExited{get{return WaitForExit(0);}}
		/// <summary>
		/// Ends the process with exit code 1; a process that has already exited is left as it is.
		/// </summary>
		public void Kill(){TerminateProcess(handle,1);}
		/// <summary>
		/// While the process is still running this yields the STILL_ACTIVE code 259 rather than an
		/// error.
		/// </summary>
		public int ExitCode{get{if(!GetExitCodeProcess(handle,out var c))throw new Win32Exception();return unchecked((int)c);}}
	}
}
