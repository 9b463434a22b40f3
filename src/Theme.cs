// App-wide look of the windows.
namespace StokDepo.Theme
{
}
