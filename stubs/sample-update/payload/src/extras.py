# Stand-in for a module that the sample update adds.
def hello():
    return "added by 9.2"
