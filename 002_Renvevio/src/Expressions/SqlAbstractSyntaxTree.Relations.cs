/*
 * Reports join relations of data-source sheets: each relation is first prepared by filling a
 * missing condition on its package result from its condition object, then passed to a callback in
 * ascending Id order. A helper lists a sheet's sorted children by Order.
 */
using Zennemex.Renvevio.Sql;
using Zennemex.Renvevio.Sql.Ast;
using Zennemex.Renvevio.Sql.Visitor;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Quartz;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using Renvevio.DomainModels;
using Renvevio.Interfaces;

#nullable enable

namespace Renvevio.Expressions
{
    internal partial class SqlAbstractSyntaxTree: ISqlAbstractSyntaxTree
    {
        #region 외부 사용을 위한 Public Static Function List

        /// <summary>
        /// Join 관계를 만족하는 SqlExpression을 Enumeration하는 도구
        /// </summary>
        /// <param name="enumerator">Id 순으로 각 관계가 열거됨</param>
        public static void EnumerateRelations(IEnumerable<DataSheetEntity> dataSourceEntities, Action<TableRelationEntity>? enumerator)
        {
            // Sheets of other types are skipped entirely, so their relations are neither prepared
            // nor reported.
            foreach(var e in dataSourceEntities.Where(e => e.Type == EntityType.DataSource))
            {
                e.FieldRelations.ForEach(e =>
                {
                    var relation = e.AstPackage()
                                    ;
                    // An existing condition is kept.
                    if(relation.Condition is null)
                    {
                        relation.Condition = e.ConditionObject;
                    }
                }
                );   //스크립트가 바꼈을 수 있으면 
                // Ordering runs after the preparation pass over the same relations, so each
                // reported relation has already been prepared.
                foreach (var info in e.FieldRelations.OrderBy(e => e.Id))
                {
                    // With a null callback the preparation pass still runs.
                    enumerator?.Invoke(info);
                }
            }
        }

        #endregion

        /// <summary>
        /// Only children whose IsSorted equals true stay, in ascending Order; Orders 3, 1 give 1,
        /// 3.
        /// </summary>
        protected static List<DataFieldEntity> GetObservableSortedFiledList(DataSheetEntity e) => e.Children.Where(e => e.IsSorted == true)
                                    .OrderBy(e => e.Order)
                                    .ToList();
    }
}
