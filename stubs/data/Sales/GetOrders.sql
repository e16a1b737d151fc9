CREATE PROCEDURE dbo.GetOrders @CustomerId int
AS
SELECT * FROM Orders WHERE CustomerId = @CustomerId
