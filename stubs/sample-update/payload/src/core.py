# Stand-in for the Android Helper core module, as the sample update ships it.
VERSION = "9.2"
