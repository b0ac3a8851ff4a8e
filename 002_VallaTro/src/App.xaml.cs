using System.Windows;

namespace VallaTro;

public partial class App : Application
{
}
