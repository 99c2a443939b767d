/*
 * Runs an executable as a child process inside a Windows job object, so that the child and
 * everything it spawns can be killed together. StartSuspended creates the process suspended, with
 * only its three pipe ends inheritable, and places it in the job before its thread resumes.
 * RunAsync runs a command to completion, collecting standard output within a size and time limit.
 * CoreProcess keeps a long-running child instead: a monitor task ends the whole job once the main
 * process exits, and StopAsync or DisposeAsync tear everything down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuaroMex.Agent;

/// <summary>
/// Every start goes through CreateOwnedJob then StartSuspended, and every exit path calls
/// StopJobAsync before the job handle is released.
/// </summary>
internal static class OwnedCommand
{
    /// <summary>
    /// Win32 values: kill-on-close limit flag, the two job information classes, wait results, the
    /// handle-list attribute and process creation flags.
    /// </summary>
    private const uint JobObjectLimitKillOnJobClose=0x2000;
    private const int JobObjectBasicAccountingInformation=1;
    private const int JobObjectExtendedLimitInformation=9;
    private const uint WaitObject0=0;
    private const uint WaitTimeout=258;
    private const nuint ProcThreadAttributeHandleList=0x20002;
    private const uint CreateSuspended=0x4;
    private const uint CreateNoWindow=0x08000000;
    private const uint ExtendedStartupInfoPresent=0x80000;

    /// <summary>
    /// Handles of a started long-running child; reading, exit waiting and monitoring begin in the
    /// constructor and are shut down once by StopAsync.
    /// </summary>
    internal sealed class CoreProcess : IAsyncDisposable
    {
        /// <summary>
        /// Serializes StopAsync so that concurrent stop or dispose calls release the handles only
        /// once.
        /// </summary>
        private readonly SemaphoreSlim _stopLock = new(1, 1);
        private readonly SafeFileHandle _job;
        private readonly SafeFileHandle _process;
        private readonly StreamReader _stdout;
        private readonly StreamReader _stderr;
        /// <summary>
        /// Both read tasks run with discard enabled, so they only drain the pipes until end of
        /// stream and always yield an empty string.
        /// </summary>
        private readonly Task<string> _output;
        private readonly Task<string> _error;
        /// <summary>
        /// Exit code of the main process; it finishes only by polling, since no cancellation token
        /// is passed.
        /// </summary>
        private readonly Task<uint> _exited;
        /// <summary>
        /// Completes once the main process has exited and the job has been terminated, or faults if
        /// a read or a native call failed.
        /// </summary>
        private readonly Task _monitor;
        private bool _disposed;
        private CoreProcess(SafeFileHandle job, SafeFileHandle process, StreamReader stdout,StreamReader stderr)
        {
            _job = job;
            _process = process;
            _stdout = stdout;
            _stderr = stderr;
            // The tasks start here, so the pipes are drained from construction onward and a chatty
            // child never blocks on a full pipe.
            _output = ReadBoundedAsync(stdout, CancellationToken.None,true);
            _error = ReadBoundedAsync(stderr, CancellationToken.None,true);
            _exited = WaitForExitAsync(process, CancellationToken.None);
            _monitor = MonitorAsync();
        }
        /// <summary>
        /// The executable path must be fully qualified, because it is passed directly to
        /// CreateProcessW and its folder becomes the working directory.
        /// </summary>
        internal static CoreProcess Start(string executable,params string[] arguments)
        {
            if(!Path.IsPathFullyQualified(executable)) throw new ArgumentException("Absolute executable required");
            // The job exists before any pipe, so the catch below can always release it.
            SafeFileHandle job = CreateOwnedJob();
            AnonymousPipeServerStream? childOutput = null; AnonymousPipeServerStream? childError = null; SafeFileHandle? process = null;
            try
            {
                childOutput = new(PipeDirection.In,HandleInheritability.Inheritable);
                childError = new(PipeDirection.In,HandleInheritability.Inheritable);
                using AnonymousPipeServerStream childInput = new(PipeDirection.Out,HandleInheritability.Inheritable);
                // The child's stdin is a pipe whose parent end is released when this method
                // returns, so a read from stdin sees end of stream instead of waiting.
                process = StartSuspended(executable,arguments,job,childInput,childOutput,childError);
                // The parent closes its copies of the child-side handles; without this the output
                // pipes would never report end of stream after the child exits.
                childOutput.DisposeLocalCopyOfClientHandle();
                childError.DisposeLocalCopyOfClientHandle();
                childInput.DisposeLocalCopyOfClientHandle();
                return new(job,process,new StreamReader(childOutput,Encoding.UTF8),new StreamReader(childError,Encoding.UTF8));
            }
            catch
            {
                // Releasing the job handle also kills anything already assigned to it, because of
                // the kill-on-close limit.
                job.Dispose(); process?.Dispose(); childOutput?.Dispose(); childError?.Dispose(); throw;
            }
        }
        /// <summary>
        /// True once the main process has exited, or once the monitor has ended early because of a
        /// read or native failure.
        /// </summary>
        internal bool HasExited => _exited.IsCompleted || _monitor.IsCompleted;
        /// <summary>
        /// Gives the child a one-second start-up window, then throws if it has already exited;
        /// otherwise it returns and the process keeps running.
        /// </summary>
        internal async Task EnsureAliveAsync(CancellationToken token)
        {
            await Task.Delay(1000,token);
            if(!HasExited) return;
            // Awaiting the monitor first makes sure the job is stopped, and rethrows the monitor's
            // own failure if it faulted.
            await _monitor.WaitAsync(token);
            uint code = await _exited;
            throw new InvalidOperationException($"Сетевой компонент завершился, код {code}");
        }
        /// <summary>
        /// Drains read tasks as they finish, without waiting for them, and stops at the main
        /// process exit. A faulted task is rethrown at once, but the finally block still kills the
        /// job in every case.
        /// </summary>
        private async Task MonitorAsync()
        {
            try
            {
                List<Task> pending=[_output,_error,_exited];
                while(true)
                {
                    Task completed=await Task.WhenAny(pending);
                    await completed;
                    if(completed==_exited) break;
                    pending.Remove(completed);
                }
            }
            finally { await StopJobAsync(_job); }
        }
        /// <summary>
        /// Kills the job, waits up to five seconds for all tasks to settle, then disposes streams
        /// and handles. Later calls return at once.
        /// </summary>
        internal async Task StopAsync()
        {
            await _stopLock.WaitAsync();
            try
            {
                if(_disposed) return;
                await StopJobAsync(_job);
                Task settled=Task.WhenAll(_monitor,_exited,_output,_error);
                // Faults from tasks that did finish are swallowed; a timeout propagates before the
                // disposal line, so _disposed stays false and a later call tries again.
                try { await settled.WaitAsync(TimeSpan.FromSeconds(5)); }
                catch when(settled.IsCompleted) {}
                _stdout.Dispose(); _stderr.Dispose(); _process.Dispose(); _job.Dispose(); _disposed=true;
            }
            finally { _stopLock.Release(); }
        }
        /// <summary>
        /// Disposal is the same as StopAsync, so await using stops the child.
        /// </summary>
        public ValueTask DisposeAsync() { return new ValueTask(StopAsync()); }
    }
    /// <summary>
    /// Runs a command to completion and returns its standard output. A nonzero exit code throws
    /// InvalidOperationException, and running past the timeout throws TimeoutException.
    /// Cancellation by the caller's token propagates as OperationCanceledException.
    /// </summary>
    internal static async Task<string> RunAsync(string executable, CancellationToken token,string[] arguments,TimeSpan? timeout=null)
    {
        token.ThrowIfCancellationRequested();
        if(!Path.IsPathFullyQualified(executable)) throw new ArgumentException("Absolute executable required");
        using CancellationTokenSource combined=CancellationTokenSource.CreateLinkedTokenSource(token);
        // The default limit is 30 seconds. The limit cancels only the linked token, which is how a
        // timeout is told apart from caller cancellation below.
        combined.CancelAfter(timeout??TimeSpan.FromSeconds(30));
        SafeFileHandle? job=null; AnonymousPipeServerStream? childOutput=null; AnonymousPipeServerStream? childError=null; SafeFileHandle? process=null;
        try
        {
            job=CreateOwnedJob();
            childOutput=new(PipeDirection.In,HandleInheritability.Inheritable);
            childError=new(PipeDirection.In,HandleInheritability.Inheritable);
            using AnonymousPipeServerStream childInput=new(PipeDirection.Out,HandleInheritability.Inheritable);
            process=StartSuspended(executable,arguments,job,childInput,childOutput,childError);
            // Stdin is closed straight away, so the command reads end of stream if it tries to
            // take input.
            childOutput.DisposeLocalCopyOfClientHandle(); childError.DisposeLocalCopyOfClientHandle(); childInput.DisposeLocalCopyOfClientHandle(); childInput.Dispose();
            using StreamReader reader=new(childOutput,Encoding.UTF8);
            using StreamReader warningsReader=new(childError,Encoding.UTF8);
            // Standard output is capped at 65536 characters; a larger output faults this task, and
            // the loop below rethrows that.
            Task<string> outputText=ReadBoundedAsync(reader,combined.Token);
            Task<string> warnings=ReadBoundedAsync(warningsReader,combined.Token);
            Task<uint> exited=WaitForExitAsync(process,combined.Token);
            // A cancellation caused only by the linked timeout is turned into TimeoutException;
            // one from the caller's token passes through.
            try
            {
                try
                {
                    List<Task> pending=[outputText,warnings,exited];
                    while(pending.Count!=0)
                    {
                        // WaitAsync lets the timeout end the wait even when no task reacts to
                        // cancellation.
                        Task completed=await Task.WhenAny(pending).WaitAsync(combined.Token);
                        await completed;
                        pending.Remove(completed);
                        // When the main process exits, its descendants are killed, so pipe handles
                        // they inherited close and both reads can reach end of stream.
                        if(completed==exited) await StopJobAsync(job);
                    }
                    uint code=await exited;
                    if(code!=0) throw new InvalidOperationException($"Служебная команда завершилась с кодом {code}");
                    return await outputText;
                }
                catch(OperationCanceledException) when(!token.IsCancellationRequested) { throw new TimeoutException("Служебная команда превысила время выполнения"); }
            }
            finally
            {
                // Runs on success too, so no descendant outlives the call even if the job handle
                // were kept.
                try { await StopJobAsync(job); }
                finally
                {
                    // Cancelling ends any read or exit poll still running, so the bounded wait
                    // below can finish; its errors are ignored because the outcome has already
                    // been decided.
                    combined.Cancel();
                    try { await Task.WhenAll(outputText,warnings,exited).WaitAsync(TimeSpan.FromSeconds(5)); }
                    catch {}
                }
            }
        }
        finally { process?.Dispose(); childError?.Dispose(); childOutput?.Dispose(); job?.Dispose(); }
    }
    /// <summary>
    /// Creates an anonymous job whose processes are all terminated when its last handle closes.
    /// </summary>
    private static SafeFileHandle CreateOwnedJob()
    {
        SafeFileHandle job=CreateJobObjectW(IntPtr.Zero,null);
        try
        {
            if(job.IsInvalid) throw NativeError();
            // Only LimitFlags is set; every other field of the extended structure stays zero.
            ExtendedLimits limits=new() { Basic=new BasicLimits { LimitFlags=JobObjectLimitKillOnJobClose } };
            if(!SetInformationJobObject(job,JobObjectExtendedLimitInformation,ref limits,Marshal.SizeOf<ExtendedLimits>())) throw NativeError();
            return job;
        }
        catch { job.Dispose(); throw; }
    }
    /// <summary>
    /// Reads until end of stream. With discard it keeps nothing and returns an empty string;
    /// without it, it throws once the total would pass 65536 characters, for example 65000 held
    /// plus a 2048-character chunk.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken token,bool discard=false)
    {
        char[] buffer=new char[2048]; StringBuilder text=new();
        while(true)
        {
            int count=await reader.ReadAsync(buffer.AsMemory(),token);
            if(count==0) return text.ToString();
            if(!discard)
            {
                if(text.Length+count>65536) throw new IOException("Слишком большой вывод служебной команды");
                text.Append(buffer,0,count);
            }
        }
    }
    /// <summary>
    /// Polls the process handle every 20 ms with a zero-timeout wait, so the token can cancel the
    /// wait between polls.
    /// </summary>
    private static async Task<uint> WaitForExitAsync(SafeFileHandle process, CancellationToken token)
    {
        while(true)
        {
            token.ThrowIfCancellationRequested();
            uint result=WaitForSingleObject(process,0);
            if(result==WaitTimeout) { await Task.Delay(20,token); continue; }
            // Any result other than signaled or timeout, such as WAIT_FAILED, becomes a
            // Win32Exception.
            if(result!=WaitObject0) throw NativeError();
            break;
        }
        if(!GetExitCodeProcess(process,out uint code)) throw NativeError();
        return code;
    }
    /// <summary>
    /// Terminates every process in the job with exit code 1, then polls the active-process count
    /// every 20 ms. It returns when the count reaches zero and throws TimeoutException after five
    /// seconds.
    /// </summary>
    private static async Task StopJobAsync(SafeFileHandle job)
    {
        // Calling this on a job that has already been emptied is harmless, because terminating an
        // empty job succeeds, so it can run from several exit paths.
        if(!TerminateJobObject(job,1)) throw NativeError();
        Stopwatch wait=Stopwatch.StartNew();
        while(true)
        {
            if(!QueryInformationJobObject(job,JobObjectBasicAccountingInformation,out BasicAccounting accounting,Marshal.SizeOf<BasicAccounting>(),IntPtr.Zero)) throw NativeError();
            if(accounting.ActiveProcesses==0) return;
            if(wait.Elapsed>=TimeSpan.FromSeconds(5)) throw new TimeoutException("Дочерние процессы служебной команды не остановились");
            await Task.Delay(20);
        }
    }
    /// <summary>
    /// Creates the process suspended with exactly three inheritable handles: the client ends of the
    /// stdin, stdout and stderr pipes. It assigns the process to the job before its first
    /// instruction runs, then resumes it and returns the process handle. On failure the half-made
    /// process is killed.
    /// </summary>
    private static SafeFileHandle StartSuspended(string executable,string[] arguments,SafeFileHandle job, AnonymousPipeServerStream input,AnonymousPipeServerStream output,AnonymousPipeServerStream error)
    {
        // The first call only reports the buffer size needed for a one-entry attribute list; its
        // false return is expected.
        nuint size=0; InitializeProcThreadAttributeList(IntPtr.Zero,1,0,ref size);
        IntPtr list=Marshal.AllocHGlobal(checked((int)size)),handles=Marshal.AllocHGlobal(3*IntPtr.Size);
        bool listInitialized=false;
        try
        {
            if(!InitializeProcThreadAttributeList(list,1,0,ref size)) throw NativeError(); listInitialized=true;
            IntPtr inheritedInput=input.ClientSafePipeHandle.DangerousGetHandle(); IntPtr inheritedOutput=output.ClientSafePipeHandle.DangerousGetHandle(); IntPtr inheritedError=error.ClientSafePipeHandle.DangerousGetHandle();
            Marshal.Copy(new[] { inheritedInput,inheritedOutput,inheritedError },0,handles,3);
            // The handle list limits inheritance to these three handles even though CreateProcessW
            // is called with inherit set to true.
            if(!UpdateProcThreadAttribute(list,0,ProcThreadAttributeHandleList,handles,(nuint)(3*IntPtr.Size),IntPtr.Zero,IntPtr.Zero)) throw NativeError();
            // Flags 0x100 is STARTF_USESTDHANDLES. Size must be that of the extended structure
            // because EXTENDED_STARTUPINFO_PRESENT is passed.
            StartupInfoEx startup=new() { Info=new StartupInfo { Size=Marshal.SizeOf<StartupInfoEx>(),Flags=0x100,Input=inheritedInput,Output=inheritedOutput,Error=inheritedError },Attributes=list };
            // Every part, the executable included, is quoted with Quote and joined by spaces.
            StringBuilder line=new(string.Join(" ",(new[] { executable }).Concat(arguments).Select(Quote)));
            // The working directory is the executable's folder, and no console window is created.
            if(!CreateProcessW(executable,line,IntPtr.Zero,IntPtr.Zero,true,CreateSuspended|CreateNoWindow|ExtendedStartupInfoPresent,IntPtr.Zero,Path.GetDirectoryName(executable),ref startup,out ProcessInfo info)) throw NativeError();
            SafeFileHandle process=new(info.Process,true),thread=new(info.Thread,true);
            // Assigning before ResumeThread ensures that any process the child starts belongs to
            // the job too. ResumeThread returns uint.MaxValue on failure.
            try { if(!AssignProcessToJobObject(job,process)) throw NativeError(); if(ResumeThread(thread)==uint.MaxValue) throw NativeError(); return process; }
            catch
            {
                try
                {
                    // A failed TerminateProcess is acceptable only if the process has already
                    // exited; a process that is still not gone after five seconds throws instead.
                    if(!TerminateProcess(process,1) && WaitForSingleObject(process,0)!=WaitObject0) throw NativeError();
                    if(WaitForSingleObject(process,5000)!=WaitObject0) throw new TimeoutException("Приостановленная служебная команда не остановилась");
                }
                finally { process.Dispose(); }
                throw;
            }
            finally { thread.Dispose(); }
        }
        finally { if(listInitialized) DeleteProcThreadAttributeList(list); Marshal.FreeHGlobal(list); Marshal.FreeHGlobal(handles); }
    }
    /// <summary>
    /// Quotes one argument for the Windows command-line parser. Backslashes count as literal unless
    /// they come before a quote, so those are doubled. For example a\"b becomes "a\\\"b" and
    /// C:\dir\ becomes "C:\dir\\".
    /// </summary>
    internal static string Quote(string argument)
    {
        StringBuilder text=new("\"");
        int slashes=0;
        foreach(char ch in argument)
        {
            if(ch=='\\') { slashes++; continue; }
            // Pending backslashes are written out before each ordinary character, and doubled plus
            // one before an embedded quote, which escapes it.
            text.Append('\\',ch=='"' ? slashes*2+1 : slashes);
            text.Append(ch); slashes=0;
        }
        // Trailing backslashes are doubled, so the closing quote is not escaped.
        return text.Append('\\',slashes*2).Append('"').ToString();
    }
    /// <summary>
    /// Reads the last error saved by the SetLastError imports, so it must be called right after the
    /// failing native call.
    /// </summary>
    private static Win32Exception NativeError() { return new Win32Exception(Marshal.GetLastWin32Error(),"Ошибка выполнения служебной команды"); }
    /// <summary>
    /// These layouts mirror the Win32 job, startup and process structures; field order and widths
    /// must match exactly for the native calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]private struct BasicLimits { public long ProcessTime,JobTime; public uint LimitFlags; public nuint MinimumWorkingSet,MaximumWorkingSet; public uint ActiveProcessLimit; public nuint Affinity; public uint PriorityClass,SchedulingClass; }
    [StructLayout(LayoutKind.Sequential)]private struct BasicAccounting { public long UserTime,KernelTime,PeriodUserTime,PeriodKernelTime; public uint PageFaults,TotalProcesses,ActiveProcesses,TerminatedProcesses; }
    [StructLayout(LayoutKind.Sequential)]private struct ExtendedLimits { public BasicLimits Basic; public ulong ReadOperations,WriteOperations,OtherOperations,ReadBytes,WriteBytes,OtherBytes; public nuint ProcessMemoryLimit,JobMemoryLimit,PeakProcessMemory,PeakJobMemory; }
    [StructLayout(LayoutKind.Sequential)]private struct StartupInfo { public int Size; public IntPtr Reserved,Desktop,Title; public uint X,Y,XSize,YSize,XChars,YChars,FillAttribute,Flags; public ushort ShowWindow,ReservedSize; public IntPtr ReservedBytes,Input,Output,Error; }
    [StructLayout(LayoutKind.Sequential)]private struct StartupInfoEx { public StartupInfo Info; public IntPtr Attributes; }
    [StructLayout(LayoutKind.Sequential)]private struct ProcessInfo { public IntPtr Process,Thread; public uint ProcessId,ThreadId; }
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]private static extern SafeFileHandle CreateJobObjectW(IntPtr security,string? name);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool SetInformationJobObject(SafeFileHandle job,int kind,ref ExtendedLimits info,int size);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool QueryInformationJobObject(SafeFileHandle job,int kind,out BasicAccounting info,int size,IntPtr returned);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool AssignProcessToJobObject(SafeFileHandle job,SafeFileHandle process);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool TerminateJobObject(SafeFileHandle job,uint exitCode);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool InitializeProcThreadAttributeList(IntPtr list,int count,int flags,ref nuint size);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool UpdateProcThreadAttribute(IntPtr list,uint flags,nuint attribute,IntPtr value,nuint size,IntPtr previous,IntPtr returned);
    [DllImport("kernel32.dll")]private static extern void DeleteProcThreadAttributeList(IntPtr list);
    /// <summary>
    /// The command line is passed as a StringBuilder because CreateProcessW may modify the buffer
    /// it receives.
    /// </summary>
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]private static extern bool CreateProcessW(string application,StringBuilder commandLine,IntPtr processSecurity,IntPtr threadSecurity,bool inherit,uint flags,IntPtr environment,string? directory,ref StartupInfoEx startup,out ProcessInfo info);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern uint ResumeThread(SafeFileHandle thread);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern uint WaitForSingleObject(SafeFileHandle handle,uint milliseconds);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetExitCodeProcess(SafeFileHandle process,out uint exitCode);
    [DllImport("kernel32.dll",SetLastError=true)]private static extern bool TerminateProcess(SafeFileHandle process,uint exitCode);
}
