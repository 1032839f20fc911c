// Data folders, the rate limit and the login lockout are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
