// Stand-in for the ADO interop assembly (ADODB), which no package registry serves. PasswordIDPair.cs
// imports its namespace but calls nothing in it, so the namespace alone is declared here.
namespace ADODB
{
}
