// Localization, the app journal and the settings files are process-wide: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
