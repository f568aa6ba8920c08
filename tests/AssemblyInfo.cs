// The tests share one data folder (XDG_CONFIG_HOME, set by build.sh test), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
