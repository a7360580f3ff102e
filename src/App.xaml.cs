using System.Windows;

namespace FightScoreboard;

public partial class App : Application
{
}
