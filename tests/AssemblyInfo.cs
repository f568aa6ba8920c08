// The tests share one data folder (XDG_CONFIG_HOME, set by tests/run.sh), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
