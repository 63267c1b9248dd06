// The tests reach the mod's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("VeldeVel.Tests")]
