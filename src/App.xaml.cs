namespace Effinator
{
    public partial class App
    {

    }
}
