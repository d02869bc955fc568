namespace AutoMate.VariableEngine
{
    //All of these values can be anything from 1000-1999 (inclusive)
    enum VariableEngineErrorCode
    {
        /// <summary>
        /// Internal enum; 1000 is the lowest value the stated range allows.
        /// </summary>
        VariableAlreadyExists = 1000,
    }
}
