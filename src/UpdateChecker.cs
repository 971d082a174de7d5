/*
 * Wraps the updater object, and each Check call logs and runs its EnsureUpToDate once.
 */
using KKMWatcher.IXVATOUpdater;

namespace KKMWatcher
{
    public class UpdateChecker{
        private readonly IXVATOUpdater.IXVATOUpdater _ixvatoUpdater;

        public UpdateChecker(IXVATOUpdater.IXVATOUpdater ixvatoUpdater)
        {
            _ixvatoUpdater = ixvatoUpdater;
        }

        public void Check()
        {
            Log.Debug(this, "It's time to run IXVATOUpdate");
            UpdateViaIXVATO();
        }

        private void UpdateViaIXVATO()
        {
            _ixvatoUpdater.EnsureUpToDate();
        }
    }
}
