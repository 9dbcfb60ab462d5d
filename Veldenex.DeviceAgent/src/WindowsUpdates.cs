/*
 * Runs a Windows Update scan or install through the Windows Update Agent COM objects on a pool
 * thread. A machine-wide named mutex allows only one run at a time. Every COM object the run
 * touches is collected so it can be released when the run ends. A scan stops after filtering the
 * search results. An install goes on to check the installer, then downloads and installs the
 * filtered set, mapping each outcome to a result string.
 */
using Veldenex.Agent;
using System.Runtime.InteropServices;

sealed class WindowsUpdates:IManagedOperations
{
    public Task<OperationResult> Execute(Command command, CancellationToken token)
    {
        // Passing the token to Task.Run only stops a run that has not yet started. Inside the run,
        // the token is checked only between phases, so a search, download or install already in
        // progress runs to its end.
        return Task.Run(()=>Run(command.Type, token), token);
    }

    static OperationResult Run(string type, CancellationToken token)
    {
        if (type is not "windows_update_scan" and not "windows_update_install")
            throw new InvalidDataException("Unsupported operation");
        using Mutex mutex = new(false, @"Global\Veldenex.WindowsUpdate");
        bool acquired = false;
        List<object> objects = new();
        try
        {
            try
            {
                // With a zero timeout, a mutex held by another run makes this return false at
                // once, so the run fails instead of waiting.
                acquired = mutex.WaitOne(0);
            }
            catch(AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so the run goes ahead.
                acquired = true;
            }
            if(!acquired)
                return new(false, "execution_failed");
            token.ThrowIfCancellationRequested();
            dynamic session = Create("Microsoft.Update.Session");
            session.ClientApplicationID = "Veldenex Device Agent";
            dynamic searcher = session.CreateUpdateSearcher();
            objects.Add(searcher);
            dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Software'");
            objects.Add(result);
            // A result code of 2 is the only one treated as success here; any other code fails the
            // run.
            if((int)result.ResultCode != 2)
                return new(false, "execution_failed");
            dynamic available = Create("Microsoft.Update.UpdateColl");
            dynamic searchUpdates = result.Updates;
            objects.Add(searchUpdates);
            for(int i = 0; i < (int)searchUpdates.Count; i++)
            {
                dynamic update = searchUpdates.Item(i);
                objects.Add(update);
                dynamic behavior = update.InstallationBehavior;
                objects.Add(behavior);
                // An update is kept only if its licence is accepted, it cannot ask for user input
                // and its impact value is not 2.
                if((bool)update.EulaAccepted && !(bool)behavior.CanRequestUserInput && (int)behavior.Impact != 2)
                    available.Add(update);
            }
            if((int)available.Count==0)
                return new(true, "windows_updates_none");
            if(type=="windows_update_scan")
                return new(true, "windows_updates_available");
            token.ThrowIfCancellationRequested();
            dynamic installer = session.CreateUpdateInstaller();
            objects.Add(installer);
            if((bool)installer.IsBusy)
                return new(false, "execution_failed");
            if((bool)installer.RebootRequiredBeforeInstallation)
                return new(true, "windows_restart_required");
            dynamic downloader = session.CreateUpdateDownloader();
            objects.Add(downloader);
            downloader.Updates = available;
            dynamic download = downloader.Download();
            objects.Add(download);
            if((int)download.ResultCode != 2)
                return new(false, "execution_failed");
            token.ThrowIfCancellationRequested();
            installer.Updates = available;
            installer.AllowSourcePrompts = false;
            dynamic installation = installer.Install();
            objects.Add(installation);
            if((int)installation.ResultCode != 2)
                return new(false, "execution_failed");
            return new(true, (bool)installation.RebootRequired ? "windows_restart_required" : "windows_updates_installed");
        }
        finally
        {
            // Objects are released in reverse order of collection, so later objects such as items
            // and behaviours go before the objects that produced them.
            for(int i = objects.Count - 1; i >= 0; i--)
                if(Marshal.IsComObject(objects[i]))
                    Marshal.FinalReleaseComObject(objects[i]);
            // The mutex is released only when this run owns it, because ReleaseMutex throws on a
            // mutex the thread does not own.
            if(acquired)
                mutex.ReleaseMutex();
        }

        object Create(string name)
        {
            // With true as the second argument, GetTypeFromProgID throws if the ProgID is not
            // registered. The new object is listed at once, so the finally block releases it even
            // if a later step throws.
            object o = Activator.CreateInstance(Type.GetTypeFromProgID(name, true)!)!;
            objects.Add(o);
            return o;
        }
    }
}
