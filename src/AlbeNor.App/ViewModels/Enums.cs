namespace AlbeNor.App.ViewModels;

/// <summary>The tab a Space shows.</summary>
public enum SpaceFilter { Files, Links, Snippets }

/// <summary>The Files column sort; None is the person's own order.</summary>
public enum FileSort { None, Name, Location, Type }

/// <summary>Cancel is the default, so an unset choice is a cancel.</summary>
public enum FindFileAction { Cancel, Pick, Remove }

public enum SpaceDropOutcome { NotAllowed, AlreadyThere, Added }
