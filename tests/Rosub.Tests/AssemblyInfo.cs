// The plugin keeps its host in statics (Plugin.Instance, RosubEngine.Instance, LicenseGate.Client):
// the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
