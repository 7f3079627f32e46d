/*
 * Creates an instance of a runtime type by compiling and invoking an expression tree that calls
 * its parameterless constructor; each call compiles a new delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Syncfusion.TreeView.Engine
{
    internal static class FunctionalExtensions
    {
        internal static object CreateNew(this Type typeObj)
        {
            // Creates a new instance using expression trees.
            ParameterExpression param = Expression.Parameter(typeObj, typeObj.Name);

            MemberInitExpression memberInit = Expression.MemberInit(
                Expression.New(typeObj), new List<MemberBinding>());

            LambdaExpression lambda = Expression.Lambda(memberInit, param);
            var deleg = lambda.Compile();
            // The lambda declares one unused parameter, so DynamicInvoke must receive exactly one
            // argument, passed here as null.
            return deleg.DynamicInvoke(new object?[1])!;
        }
    }

}
