// Settings.cs imports this namespace; its one model type, RecentFile, is declared beside
// AppSettings in Services/Settings.cs, so the namespace holds no other type.
namespace SymeVel.App.Model;
