// Several tests point process-wide folders (XDG_DATA_HOME, TMPDIR) at temp folders, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
