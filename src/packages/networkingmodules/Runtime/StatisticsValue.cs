using UnityEngine;

/// <summary>
/// Measure statistics value
/// </summary>
public class StatisticsValue
{
    /// <summary>
    /// Entities array
    /// </summary>
    public int[] entities;
    /// <summary>
    /// Maximum value
    /// </summary>
    public int max = 0;
    /// <summary>
    /// Measured value sum
    /// </summary>
    public ulong total = 0;
    /// <summary>
    /// Measured total number of measurements
    /// </summary>
    public ulong totalCount = 0;
    /// <summary>
    /// Bin width
    /// </summary>
    int slice = 1;
    /// <summary>
    /// Values beyond the measurable range are counted in the last bin
    /// </summary>
    public StatisticsValue( int entry_len = 100, int slice = 5 )
    {
        // There are entry_len bins, each slice wide. The defaults of 100 × 5 cover 0 to 499, and
        // larger values land in bin 99.
        entities = new int[entry_len];
        this.slice = slice;
    }
    /// <summary>
    /// Back to measurement initialization
    /// </summary>
    public void Clear()
    {
        var len = entities.Length;
        entities = new int[len];
        max = 0;
        total = 0;
        totalCount = 0;
    }
    /// <summary>
    /// Add a measured value
    /// </summary>
    public void Add( int value )
    {
        if ( max < value )
        {
            max = value;
        }
        // Values are expected to be zero or more, both for this sum and for the bin index.
        total += (ulong)value;
        ++totalCount;

        // With slice 5, a value of 17 goes to bin 3. A value of 600 gives 120, which is clamped to
        // 99.
        var idx = value / slice;
        if ( entities.Length <= idx ) idx = entities.Length - 1;
        entities[idx] += 1;
    }
    /// <summary>
    /// Average value
    /// </summary>
    public int ave
    {
        get
        {
            // With no samples, the average is 0.
            if ( totalCount <= 0 ) { return 0; }
            return (int)( total / totalCount );
        }
    }
    /// <summary>
    /// Mode
    /// </summary>
    public int mod
    {
        get
        {
            return mode( entities, slice );
        }
    }
    /// <summary>
    /// Median
    /// </summary>
    public int med
    {
        get
        {
            return median( entities, slice );
        }
    }

    /// <summary>
    /// method of calculating the mode
    /// </summary>
    static int mode( int[] datas, int slice )
    {
        int idx = 0;
        for ( int i = 0; i < datas.Length; ++i )
        {
            // On a tie the lowest bin wins. The result is that bin's lower bound.
            if ( datas[idx] < datas[i] ) idx = i;
        }
        return idx * slice;
    }
    /// <summary>
    /// method of calculating a median
    /// </summary>
    static int median( int[] datas, int slice )
    {
        int total = 0;
        for ( int i = 0; i < datas.Length; ++i )
        {
            total += datas[i];
        }
        // Intermediate number
        int half = total / 2;
        // Is the total odd
        bool isOdd = ( total & 1 ) != 0;
        // Judgment for intermediate value
        int step = 0;
        // Look for bins 
        for ( int i = 0; i < datas.Length; ++i )
        {
            step += datas[i];
            // If the total number of bins is equal to the intermediate value and the total is even
            if ( step == half && !isOdd )
            {
                // Look for the next lattice 
                int ni = i + 1;
                for ( ; ni < datas.Length; ++ni )
                {
                    if ( datas[ni] != 0 )
                    {
                        // For an even total that splits exactly after bin i, the result averages
                        // the lower bounds of bin i and the next non-empty bin. With slice 5 and
                        // bins 2 and 5, this gives (10 + 25) / 2 = 17.
                        return ( i * slice + ni * slice ) / 2;
                    }
                }
                return i * slice;
            }
            // If the current total frequency exceeds the intermediate value
            if ( half < step )
            {
                return i * slice;
            }
        }
        // An empty histogram returns 0.
        return 0;
    }
}
