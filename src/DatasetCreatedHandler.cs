/*
 * Handler signature taking the sender and DatasetCreatedArgs event data.
 */
namespace AutoMate.VariableEngine
{
    public delegate void DatasetCreatedHandler(object sender, DatasetCreatedArgs args);
}
