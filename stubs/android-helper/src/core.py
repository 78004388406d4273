# Stand-in for the Android Helper core module (the real program is not part of this project).
VERSION = "9.1"
