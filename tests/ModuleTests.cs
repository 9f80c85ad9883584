/*
 * Tests module startup, unload and lock reference counting. Anything that must start the module
 * afresh or tear it down runs inside a throwaway app domain, which passes its results back through
 * domain data.
 */
using System;
using System.IO;
using Xunit;

public unsafe class ModuleTests
{
    /// <summary>
    /// Static, so each new domain has its own copy starting at 0 that counts only the calls made
    /// there.
    /// </summary>
    private static int exitCalls;

    private static void CountExit()
    {
        exitCalls++;
    }

    // Runs the body in an app domain of its own, where the module starts anew, and returns what it reported.
    private static string RunInNewDomain(CrossAppDomainDelegate body)
    {
        // ApplicationBase is set to the test assembly's folder so the new domain can load this
        // assembly.
        AppDomain domain = AppDomain.CreateDomain("module", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ModuleTests).Assembly.Location) });
        try
        {
            domain.DoCallBack(body);
            return (string)domain.GetData("report");
        }
        finally
        {
            // Unloading in the finally also fires DomainUnload inside the domain, even when the
            // body throws.
            AppDomain.Unload(domain);
        }
    }

    [Fact]
    public void FirstUseStartsTheModule()
    {
        // Any first call into Module1 runs its static constructor, so this call just forces
        // startup.
        Module1.LibClassDesc(0);
        Assert.Equal(1, Module1.domainInitialized);
        Assert.Equal(1, Module1.domainCount);
        Assert.True(Module1.__onexitbegin_app_domain != null);
        Assert.True(Module1.appDomainInitialized && Module1.processInitialized && Module1.crtStarted);
        Assert.Contains(CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.handlers, handler => handler.Method.Name == "OnDomainUnload");
    }

    [Fact]
    public void DomainUnloadRunsTheExitListsAndShutsDownOnce()
    {
        Assert.Equal("exits 1, crt False, lock False True False", RunInNewDomain(() =>
        {
            Module1.LibNumberClasses();
            // Overwrites the first slot of the fresh app-domain exit list with CountExit and moves
            // the end one slot past it, leaving exactly one encoded entry.
            void** list = (void**)Module1.DecodePointer(Module1.__onexitbegin_app_domain);
            delegate*<void> exit = &CountExit;
            list[0] = Module1.EncodePointer(exit);
            Module1.__onexitend_app_domain = Module1.EncodePointer(list + 1);
            // Called twice: the expected "exits 1" shows that the second call finds the list
            // already gone, and "crt False" that shutdown cleared the started flags.
            Module1.OnDomainUnload(null, EventArgs.Empty);
            Module1.OnDomainUnload(null, EventArgs.Empty);
            // With unload's references released, entering fails until a new reference is taken;
            // releasing that reference leaves the lock uninitialized.
            bool afterUnload = Module1.TryEnterLock();
            bool acquired = Module1.AcquireLockReference() && Module1.TryEnterLock() && Module1.TryExitLock();
            Module1.ReleaseLockReference();
            AppDomain.CurrentDomain.SetData("report", $"exits {exitCalls}, crt {Module1.crtStarted || Module1.processInitialized}, lock {afterUnload} {acquired} {Module1.IsLockInitialized()}");
        }));
    }

    [Fact]
    public void FailingStepEndsInModuleLoadException()
    {
        Assert.Equal("The C++ module failed to load during native initialization.\n", RunInNewDomain(() =>
        {
            Module1.LibNumberClasses();
            // Forcing the initializing state makes the native phase throw, so the expected message
            // is the native-phase one.
            Module1.__scrt_current_native_startup_state = __scrt_native_startup_state.initializing;
            CrtImplementationDetails.LanguageSupport support;
            Module1.ConstructLanguageSupport(&support);
            try
            {
                Module1.InitializeLanguageSupport(&support);
            }
            catch (CrtImplementationDetails.ModuleLoadException exception)
            {
                AppDomain.CurrentDomain.SetData("report", exception.Message);
            }
            Module1.DestroyLanguageSupport(&support);
        }));
    }

    [Fact]
    public void LockReferencesKeepTheLock()
    {
        // Compares against the count on entry, because earlier tests in this domain may already
        // hold references.
        int references = Module1.lockRefCount;
        Assert.True(Module1.AcquireLockReference());
        Assert.Equal(references + 1, Module1.lockRefCount);
        Assert.True(Module1.TryEnterLock());
        Assert.True(Module1.TryExitLock());
        Module1.ReleaseLockReference();
        Assert.Equal(references, Module1.lockRefCount);
        Assert.True(Module1.IsLockInitialized());
    }
}
