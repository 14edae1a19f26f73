// Tests share static pipe names and key paths and spend seconds of CPU on Argon2id; running them
// one at a time keeps the pipe and socket timeouts from tripping under load.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
