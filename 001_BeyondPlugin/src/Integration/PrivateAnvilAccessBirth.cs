namespace Beyond.Plugin.Integration;

/// <summary>
/// What PrivateAnvilAccessPolicy.Birth decides for a private anvil access grant: None (nothing to
/// do), Wait (the census is incomplete), Refuse (conflicting identity), Resume (an existing
/// candidate continues) or Create (a new grant may be published).
/// </summary>
internal enum PrivateAnvilAccessBirth { None, Wait, Refuse, Resume, Create }
