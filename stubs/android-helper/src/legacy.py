# Stand-in for an old Android Helper module that the sample update deletes.
