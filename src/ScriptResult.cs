/*
 * COM-visible completion handlers that forward the error code and result to the Completed delegate
 * and always report 0 to the caller.
 */
using System;
using System.Runtime.InteropServices;

[ClassInterface(ClassInterfaceType.None)]
[ComVisible(true)]
public sealed class SuspendResult:ISuspendResult{public Action<int,int> Completed;public int Invoke(int errorCode,int isSuccessful){Completed(errorCode,isSuccessful);return 0;}}

[ClassInterface(ClassInterfaceType.None)]
[ComVisible(true)]
public sealed class ScriptResult:IScriptResult{public Action<int,string> Completed;public int Invoke(int errorCode,string result){Completed(errorCode,result);return 0;}}
