// Namespaces that the contracts and settings name in using directives and that hold no type.
// An empty namespace is not visible through an assembly reference, so the projects that name
// them compile this file too.
namespace CoreUtil.Messaging { }
namespace CoreUtil.GeneralCollections { }
namespace CoreUtil.Logging { }
