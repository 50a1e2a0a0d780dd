-- Sample schema for the SQL Server stand-in.
CREATE TABLE [dbo].[Categories] (
    [CategoryId] int IDENTITY(1,1) NOT NULL,
    [Title] nvarchar(50) NOT NULL,
    [Description] nvarchar(max) NULL,
    CONSTRAINT [PK_Categories] PRIMARY KEY CLUSTERED ([CategoryId] ASC)
);

CREATE TABLE [dbo].[Customers] (
    [CustomerId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(100) NOT NULL,
    [Email] nvarchar(255) NULL UNIQUE
);

CREATE TABLE [dbo].[Products] (
    [ProductId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(100) NOT NULL,
    [CategoryId] int NOT NULL REFERENCES [dbo].[Categories] ([CategoryId]),
    [Price] decimal(10,2) NOT NULL,
    [Discontinued] bit NOT NULL DEFAULT (0),
    [Notes] nvarchar(max) NULL
);

CREATE TABLE [dbo].[Orders] (
    [OrderId] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [CustomerId] int NULL,
    [ProductId] int NOT NULL,
    [OrderDate] datetime NOT NULL DEFAULT getdate(),
    [Quantity] int NOT NULL,
    [ShippedDate] datetime NULL,
    CONSTRAINT [FK_Orders_Customers] FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customers] ([CustomerId]),
    CONSTRAINT [FK_Orders_Products] FOREIGN KEY ([ProductId]) REFERENCES [dbo].[Products] ([ProductId]) ON DELETE CASCADE
);
