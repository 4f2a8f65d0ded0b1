namespace BlogDesk;

/// <summary>UI sounds, named by what they say.</summary>
public enum Sound { SignIn, SignOut, Opened, Saved, Problem, Uploaded, Deleted }
