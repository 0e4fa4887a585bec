// WinForms windows, stand-in servers and native libraries are shared by the whole test process:
// the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
