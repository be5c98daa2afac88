// Namespaces that some files import and that declare nothing. SynoRio.Config does not hide
// SynoRioPlugin's Config: the inherited BaseUnityPlugin property is found first.

namespace SynoRio.Config
{
}

namespace SynoRio.Shared
{
}

namespace SynoRio.ModManager
{
}
