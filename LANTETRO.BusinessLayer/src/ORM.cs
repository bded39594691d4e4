namespace LANTETRO.BusinessLayer
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Reflection;
  using System.ComponentModel;

  /// <summary>
  /// Summary description for ORM.
  /// </summary>
  public class ORM
  {
    /// <summary>
    /// Copies each column value into the writable property whose name matches it, ignoring case and
    /// surrounding spaces; list properties are skipped.
    /// </summary>
    public static void RelationalToObject( Object p_obj, DataRow p_dataRow )
    {
      PropertyDescriptorCollection properties = TypeDescriptor.GetProperties( p_obj );
      foreach( DataColumn col in p_dataRow.Table.Columns )
      {
        for( int i = 0; i < properties.Count; ++i )
        {
          PropertyDescriptor currentDescriptor;
          try
          {
            currentDescriptor = properties[i];
          }
          catch
          {
            continue;
          }

          // List properties such as Orders are never overwritten from a column.
          if( currentDescriptor.PropertyType.GetInterface( "IList" ) == null && currentDescriptor.IsReadOnly == false )
          {
            if( currentDescriptor.Name.Trim().ToLower() == col.ColumnName.Trim().ToLower() )
            {
              // Passes the raw column value, so a DBNull or a type mismatch throws from the
              // property setter.
              currentDescriptor.SetValue( p_obj, p_dataRow[col] );
            }
          }
        }
      }

    }

    public static void ObjectToRelational( Object p_obj, DataRow p_dataRow )
    {
      PropertyDescriptorCollection properties = TypeDescriptor.GetProperties( p_obj );

      // Iterates through all the properties of the Object
      for( int i = 0; i < properties.Count; ++i )
      {
        PropertyDescriptor currentDescriptor = properties[i];

        // Skips list properties because a collection has no single column to map to.
        if( currentDescriptor.PropertyType.GetInterface( "IList" ) == null )
        {
          try
          {
            try
            {
              // The column indexer gives null when no such column exists, so reading its name throws;
              // the inner catch treats that as an unmapped property.
              if( currentDescriptor.Name.Trim().ToLower() == p_dataRow.Table.Columns[currentDescriptor.Name].ColumnName.Trim().ToLower() )
              {
                // Writes the property value into the row; a value the column rejects throws to the
                // caller.
                p_dataRow[currentDescriptor.Name] = currentDescriptor.GetValue( p_obj );
              }
            }
            catch( NullReferenceException )
            {
              // swallow it, Property doesn't map to the DataRow
            }
          }
          catch( NotImplementedException ex )
          {
            throw ex;
          }
        }
      }
    }
  }
}
