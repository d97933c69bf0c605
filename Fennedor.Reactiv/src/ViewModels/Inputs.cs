/*
 * Mutable data holder pairing an input's name with an IsCurrent flag.
 */
namespace Fennedor.Reactiv.ViewModels
{
    public class Inputs
    {

 
           public string InputName { get; set; }
           public bool IsCurrent { get; set; }


    }
}
