/*
 * Contract for handling a later launch's arguments in the running instance.
 */
using System.Collections.Generic;
public interface ISingleInstanceHandler {
    bool HandleSecondInstance (IList<string
>  parameters);
}
